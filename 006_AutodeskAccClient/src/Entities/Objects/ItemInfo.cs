/*
 * Maps three Data Management item payload shapes (a fetched Item, a newly created item, or bare
 * ItemData) into one ItemInfo with id, display name, parent folder, tip version id and web view
 * link. Each converter returns null when there is no data to map.
 */
using System.Linq;

namespace Autodesk.Acc.Client.Entities.Objects
{
    public class ItemInfo
    {
        public string? Id { get; set; }
        public string? ItemName { get; set; }
        public string? ParentFolderId { get; set; }
        public string? TipVersionId { get; set; }
        public string? WebUrl { get; set; }

        internal static ItemInfo? From(Autodesk.DataManagement.Model.Item? item)
        {
            var data = item?.Data;
            if (data == null) return null;
            return new ItemInfo
            {
                Id = data.Id,
                ItemName = data.Attributes?.DisplayName,
                ParentFolderId = data.Relationships?.Parent?.Data?.Id,
                TipVersionId = data.Relationships?.Tip?.Data?.Id,
                WebUrl = data.Links?.Webview?.Href
            };
        }

        internal static ItemInfo? FromCreated(Autodesk.DataManagement.Model.CreatedItem? item)
        {
            var data = item?.Data;
            if (data == null) return null;
            // The tip version here is not read from relationships. It is the Id of the first
            // Included entry, so it depends on the order of that list, and an empty or missing
            // Included leaves TipVersionId null. The ! on item holds because data was read through
            // item and is non-null.
            return new ItemInfo
            {
                Id = data.Id,
                ItemName = data.Attributes?.DisplayName,
                ParentFolderId = data.Relationships?.Parent?.Data?.Id,
                TipVersionId = item!.Included?.FirstOrDefault()?.Id,
                WebUrl = data.Links?.Webview?.Href
            };
        }

        internal static ItemInfo? FromItemData(Autodesk.DataManagement.Model.ItemData? data)
        {
            if (data == null) return null;
            // The same mapping as From, but taking ItemData directly; FolderContentsInfo and
            // FolderSearchResult call it once per entry.
            return new ItemInfo
            {
                Id = data.Id,
                ItemName = data.Attributes?.DisplayName,
                ParentFolderId = data.Relationships?.Parent?.Data?.Id,
                TipVersionId = data.Relationships?.Tip?.Data?.Id,
                WebUrl = data.Links?.Webview?.Href
            };
        }
    }
}
