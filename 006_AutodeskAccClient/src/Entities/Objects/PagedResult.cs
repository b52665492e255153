/*
 * Generic page wrapper holding a list of items and a next-page flag, with a helper that builds a
 * page of versions.
 */
using System.Collections.Generic;

namespace Autodesk.Acc.Client.Entities.Objects
{
    public class PagedResult<T>
    {
        public List<T> Items { get; set; } = new List<T>();
        public bool HasNextPage { get; set; }
    }

    internal static class PagedResult
    {
        internal static PagedResult<VersionInfo> FromVersions(
            Autodesk.DataManagement.Model.Versions? versions)
        {
            // Items comes from VersionInfo.FromList, so nulls are dropped and a null input gives
            // an empty page.
            return new PagedResult<VersionInfo>
            {
                Items = VersionInfo.FromList(versions),
                HasNextPage = versions?.Links?.Next != null
            };
        }
    }
}
