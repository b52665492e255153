/*
 * Input naming the storage URN for which a signed download URL is requested.
 */
namespace Autodesk.Acc.Client.Entities.Requests
{
    public class GetSignedDownloadUrlRequest : BaseRequest
    {
        public string? StorageUrn { get; set; }
    }
}
