/*
 * Folder creation input: project, parent folder and new folder name, all optional strings.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class CreateFolderRequest : BaseRequest
    {
        public string? ProjectId { get; set; }
        public string? ParentFolderId { get; set; }
        public string? FolderName { get; set; }
    }
}
