namespace Autodesk.Acc.Client.Entities.Requests
{
    /// <summary>
    /// Request for adding a new version to an existing item, pointing it at content already in
    /// object storage.
    /// </summary>
    public class CreateVersionRequest : BaseRequest
    {
        /// <summary>
        /// Set to null! so the compiler accepts the non-nullable strings; callers must set every
        /// one before the request is sent.
        /// </summary>
        public string ProjectId { get; set; } = null!;
        public string ItemId { get; set; } = null!;
        public string VersionName { get; set; } = null!;

        /// <summary>
        /// The object storage URN for the version (e.g. urn:adsk.objects:os.object:bucket/file.rvt).
        /// </summary>
        public string StorageUrn { get; set; } = null!;
    }
}
