/*
 * Item patch input: project, item id and new name, all nullable.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class PatchItemRequest : BaseRequest
    {
        public string? ProjectId { get; set; }
        public string? ItemId { get; set; }
        public string? ItemName { get; set; }
    }
}
