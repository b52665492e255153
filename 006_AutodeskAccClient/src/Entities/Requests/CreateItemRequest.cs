/*
 * Item creation input: target project and parent folder, item name, and the storage URN to link.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class CreateItemRequest : BaseRequest
    {
        public string? ProjectId { get; set; }
        public string? ParentFolderId { get; set; }
        public string? ItemName { get; set; }
        public string? StorageUrn { get; set; }
    }
}
