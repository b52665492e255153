/*
 * Hub listing request; only the inherited impersonation id is settable.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class GetHubsRequest : BaseRequest
    {
    }
}
