using System;
using Autodesk.Acc.Client.Utils;

namespace Autodesk.Acc.Client.Entities.Objects
{
    public class StorageInfo
    {
        /// <summary>
        /// Full OSS storage URN, e.g. urn:adsk.objects:os.object:{bucketKey}/{objectKey}
        /// </summary>
        public string? Id { get; set; }

        /// <summary>
        /// OSS bucket key parsed from the storage URN.
        /// </summary>
        public string? BucketKey { get; set; }

        /// <summary>
        /// OSS object key parsed from the storage URN.
        /// </summary>
        public string? ObjectKey { get; set; }

        /// <summary>
        /// A null response or null data gives null; otherwise the keys are parsed from the id.
        /// </summary>
        internal static StorageInfo? From(Autodesk.DataManagement.Model.Storage? storage)
        {
            if (storage?.Data == null) return null;
            var info = new StorageInfo { Id = storage.Data.Id };
            ExtractStorageKeys(info);
            return info;
        }

        /// <summary>
        /// Creates a StorageInfo from a raw storage URN.
        /// </summary>
        public static StorageInfo FromUrn(string storageUrn)
        {
            var info = new StorageInfo { Id = storageUrn };
            ExtractStorageKeys(info);
            return info;
        }

        /// <summary>
        /// Splits at the first slash after the prefix. For example,
        /// urn:adsk.objects:os.object:bucket/dir/file.rvt gives bucket and dir/file.rvt.
        /// </summary>
        private static void ExtractStorageKeys(StorageInfo info)
        {
            // The prefix comparison is ordinal and case-sensitive; any other id leaves both keys
            // null.
            if (string.IsNullOrEmpty(info.Id) || !info.Id.StartsWith(Constants.OssPrefix, StringComparison.Ordinal))
                return;

            var objectIdSpan = info.Id.AsSpan(Constants.OssPrefix.Length);
            var slash = objectIdSpan.IndexOf('/');
            // A URN with no slash, or with an empty bucket (slash at index 0), leaves both keys
            // null.
            if (slash > 0)
            {
                info.BucketKey = objectIdSpan.Slice(0, slash).ToString();
                // An ending slash gives an empty ObjectKey rather than null.
                info.ObjectKey = objectIdSpan.Slice(slash + 1).ToString();
            }
        }
    }
}
