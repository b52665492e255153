/*
 * Input naming the project and item whose parent folder is wanted.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class GetItemParentFolderRequest : BaseRequest
    {
        public string? ProjectId { get; set; }
        public string? ItemId { get; set; }
    }
}
