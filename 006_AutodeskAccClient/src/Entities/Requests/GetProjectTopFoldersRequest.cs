/*
 * Input naming the hub and project whose top folders are listed.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class GetProjectTopFoldersRequest : BaseRequest
    {
        public string? HubId { get; set; }
        public string? ProjectId { get; set; }
    }
}
