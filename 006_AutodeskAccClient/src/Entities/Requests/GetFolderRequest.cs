/*
 * Input naming a project and folder for a single-folder lookup.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class GetFolderRequest : BaseRequest
    {
        public string? ProjectId { get; set; }
        public string? FolderId { get; set; }
    }
}
