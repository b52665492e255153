/*
 * Base request carrying an optional impersonated user id for ACC calls.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class BaseRequest
    {
        public string? ImpersonatedUserId { get; set; }
    }
}
