/*
 * Folder patch input. The name, hidden flag and new parent are all nullable, so each may be left
 * unset.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class PatchFolderRequest : BaseRequest
    {
        public string? ProjectId { get; set; }
        public string? FolderId { get; set; }
        public string? Name { get; set; }
        public bool? Hidden { get; set; }
        public string? NewParentFolderId { get; set; }
    }
}
