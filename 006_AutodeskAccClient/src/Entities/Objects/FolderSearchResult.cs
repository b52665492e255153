/*
 * Turns a Data Management search response into the matching versions, the items included alongside
 * them, and a flag saying whether another page follows.
 */
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Acc.Client.Entities.Objects
{
    public class FolderSearchResult
    {
        public List<VersionInfo> Versions { get; set; } = new List<VersionInfo>();
        public List<ItemInfo> Items { get; set; } = new List<ItemInfo>();
        public bool HasNextPage { get; set; }

        internal static FolderSearchResult FromSearch(Autodesk.DataManagement.Model.Search? search)
        {
            var result = new FolderSearchResult();
            if (search?.Data != null)
                result.Versions = VersionInfo.FromSearch(search);
            // Included entries go through ItemInfo.FromItemData and null results are dropped, so
            // Items can hold fewer entries than Included.
            if (search?.Included != null)
                result.Items = search.Included
                    .Select(ItemInfo.FromItemData)
                    .Where(x => x != null)
                    .Select(x => x!)
                    .ToList();
            // With a null search, both lists stay empty and HasNextPage is false.
            result.HasNextPage = search?.Links?.Next != null;
            return result;
        }
    }
}
