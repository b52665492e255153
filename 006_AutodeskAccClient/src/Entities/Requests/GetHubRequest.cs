/*
 * Input naming a single hub by its id for lookup.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class GetHubRequest : BaseRequest
    {
        public string? HubId { get; set; }
    }
}
