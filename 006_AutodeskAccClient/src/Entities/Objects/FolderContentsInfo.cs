/*
 * Splits one Data Management folder-contents page into separate lists of items and folders, plus a
 * flag saying whether another page follows. From checks the runtime type of each entry and sends
 * it to the ItemInfo or FolderInfo converter. Entries of any other type are skipped.
 */
using System.Collections.Generic;

namespace Autodesk.Acc.Client.Entities.Objects
{
    public class FolderContentsInfo
    {
        public List<ItemInfo> Items { get; set; } = new List<ItemInfo>();
        public List<FolderInfo> Folders { get; set; } = new List<FolderInfo>();
        public bool HasNextPage { get; set; }

        internal static FolderContentsInfo From(
            Autodesk.DataManagement.Model.FolderContents? contents)
        {
            var result = new FolderContentsInfo();
            // A null input or null Data gives an empty result with HasNextPage false, not null.
            if (contents?.Data == null) return result;

            foreach (var entry in contents.Data)
            {
                if (entry is Autodesk.DataManagement.Model.ItemData item)
                {
                    var info = ItemInfo.FromItemData(item);
                    if (info != null) result.Items.Add(info);
                }
                else if (entry is Autodesk.DataManagement.Model.FolderData folder)
                {
                    var info = FolderInfo.FromFolderData(folder);
                    if (info != null) result.Folders.Add(info);
                }
            }

            // Only whether a next link exists is recorded; the link itself is not kept.
            result.HasNextPage = contents.Links?.Next != null;
            return result;
        }
    }
}
