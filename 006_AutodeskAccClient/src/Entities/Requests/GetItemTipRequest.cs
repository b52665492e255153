/*
 * Input naming the project and item whose tip version is wanted.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class GetItemTipRequest : BaseRequest
    {
        public string? ProjectId { get; set; }
        public string? ItemId { get; set; }
    }
}
