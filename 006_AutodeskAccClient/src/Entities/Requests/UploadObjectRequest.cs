/*
 * Pairs a storage URN with a source stream, plus the inherited impersonation id.
 */
using Newtonsoft.Json;
using System.IO;

namespace Autodesk.Acc.Client.Entities.Requests
{
    public class UploadObjectRequest : BaseRequest
    {
        public string? StorageUrn { get; set; }
        public Stream? SourceToUpload { get; set; }
    }
}
