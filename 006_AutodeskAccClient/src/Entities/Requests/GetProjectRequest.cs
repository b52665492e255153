/*
 * Input naming a hub and project for a single-project lookup.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class GetProjectRequest : BaseRequest
    {
        public string? HubId { get; set; }
        public string? ProjectId { get; set; }
    }
}
