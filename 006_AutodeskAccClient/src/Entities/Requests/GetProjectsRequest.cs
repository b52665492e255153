/*
 * Input naming the hub whose projects are listed, plus impersonation id.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class GetProjectsRequest : BaseRequest
    {
        public string? HubId { get; set; }
    }
}
