/*
 * Maps Data Management version payload shapes into a VersionInfo with id, names, version number,
 * owning item id, storage URN and web view link. From, FromItemTip, FromList and FromSearch all go
 * through the private FromVersionData, so they share one mapping; FromCreated copies its own,
 * smaller set of fields. The list converters drop null entries and return an empty list for null
 * input instead of null.
 */
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Acc.Client.Entities.Objects
{
    public class VersionInfo
    {
        public string? Id { get; set; }
        public string? VersionName { get; set; }
        public string? DisplayName { get; set; }
        /// <summary>
        /// Null when the payload has no attributes or no version number.
        /// </summary>
        public int? VersionNumber { get; set; }

        /// <summary>
        /// Item ID this version belongs to, parsed from the version's relationships.
        /// </summary>
        public string? ItemId { get; set; }

        /// <summary>
        /// Storage URN from the version's storage relationship (urn:adsk.objects:os.object:...).
        /// </summary>
        public string? StorageUrn { get; set; }
        public string? WebUrl { get; set; }

        /// <summary>
        /// Null data gives null; the list converters rely on this to filter out bad entries.
        /// </summary>
        private static VersionInfo? FromVersionData(Autodesk.DataManagement.Model.VersionData? data)
        {
            if (data == null) return null;
            return new VersionInfo
            {
                Id = data.Id,
                VersionName = data.Attributes?.Name,
                DisplayName = data.Attributes?.DisplayName,
                VersionNumber = data.Attributes?.VersionNumber,
                ItemId = data.Relationships?.Item?.Data?.Id,
                StorageUrn = data.Relationships?.Storage?.Data?.Id,
                WebUrl = data.Links?.Webview?.Href
            };
        }

        internal static VersionInfo? From(Autodesk.DataManagement.Model.ModelVersion? version)
            => FromVersionData(version?.Data);

        /// <summary>
        /// Unlike FromVersionData, this never sets ItemId or StorageUrn, so both stay null for a
        /// version built from a created-version response.
        /// </summary>
        internal static VersionInfo? FromCreated(Autodesk.DataManagement.Model.CreatedVersion? version)
        {
            var data = version?.Data;
            if (data == null) return null;
            return new VersionInfo
            {
                Id = data.Id,
                VersionName = data.Attributes?.Name,
                DisplayName = data.Attributes?.DisplayName,
                VersionNumber = data.Attributes?.VersionNumber,
                WebUrl = data.Links?.Webview?.Href
            };
        }

        internal static List<VersionInfo> FromList(Autodesk.DataManagement.Model.Versions? versions)
        {
            // Where removes nulls, and x! only changes the nullable annotation so the result is
            // List<VersionInfo> rather than List<VersionInfo?>.
            return versions?.Data?
                .Select(FromVersionData)
                .Where(x => x != null)
                .Select(x => x!)
                .ToList() ?? new List<VersionInfo>();
        }

        internal static VersionInfo? FromItemTip(Autodesk.DataManagement.Model.ItemTip? itemTip)
            => FromVersionData(itemTip?.Data);

        /// <summary>
        /// Reads only search.Data; the included items are mapped separately by FolderSearchResult.
        /// </summary>
        internal static List<VersionInfo> FromSearch(Autodesk.DataManagement.Model.Search? search)
        {
            return search?.Data?
                .Select(FromVersionData)
                .Where(x => x != null)
                .Select(x => x!)
                .ToList() ?? new List<VersionInfo>();
        }
    }
}
