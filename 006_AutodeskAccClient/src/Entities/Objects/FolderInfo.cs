/*
 * Maps Data Management folder payloads into a flat FolderInfo with id, name, hidden flag, parent
 * folder id and web view link. The three converters copy the same fields from a bare FolderData,
 * from a Folder wrapper's Data, and from each entry of a TopFolders list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Acc.Client.Entities.Objects
{
    public class FolderInfo
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? ParentFolderId { get; set; }
        public bool Hidden { get; set; }
        public string? WebUrl { get; set; }

        internal static FolderInfo? FromFolderData(Autodesk.DataManagement.Model.FolderData? data)
        {
            // Null data gives null rather than an empty FolderInfo.
            if (data == null) return null;
            // Any missing step in a property chain leaves that property null, and Hidden falls
            // back to false when attributes or the flag are absent.
            return new FolderInfo
            {
                Id = data.Id,
                Name = data.Attributes?.Name,
                Hidden = data.Attributes?.Hidden ?? false,
                ParentFolderId = data.Relationships?.Parent?.Data?.Id,
                WebUrl = data.Links?.Webview?.Href
            };
        }

        internal static FolderInfo? From(Autodesk.DataManagement.Model.Folder? folder)
        {
            var data = folder?.Data;
            // The same mapping as FromFolderData, reached through the wrapper's Data; a null
            // wrapper or null Data gives null.
            if (data == null) return null;

            return new FolderInfo
            {
                Id = data.Id,
                Name = data.Attributes?.Name,
                Hidden = data.Attributes?.Hidden ?? false,
                ParentFolderId = data.Relationships?.Parent?.Data?.Id,
                WebUrl = data.Links?.Webview?.Href
            };
        }

        internal static List<FolderInfo> FromTopFolders(
            Autodesk.DataManagement.Model.TopFolders? topFolders)
        {
            // Null topFolders or null Data gives an empty list, but a null entry inside Data is
            // not skipped: it becomes a FolderInfo with every property null and Hidden false.
            return topFolders?.Data?.Select(d => new FolderInfo
            {
                Id = d?.Id,
                Name = d?.Attributes?.Name,
                Hidden = d?.Attributes?.Hidden ?? false,
                ParentFolderId = d?.Relationships?.Parent?.Data?.Id,
                WebUrl = d?.Links?.Webview?.Href
            }).ToList() ?? new List<FolderInfo>();
        }
    }
}
