/*
 * Asks for an item's versions in a project; PageNumber and PageLimit are optional and null when
 * unset.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class GetVersionsRequest : BaseRequest
    {
        public string ProjectId { get; set; } = null!;
        public string ItemId { get; set; } = null!;
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
    }
}
