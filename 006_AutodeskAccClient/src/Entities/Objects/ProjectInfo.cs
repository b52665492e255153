/*
 * Maps Data Management project payloads, a single Project or a Projects list, into ProjectInfo
 * objects with id, name and web view link.
 */
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Acc.Client.Entities.Objects
{
    public class ProjectInfo
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? WebUrl { get; set; }

        internal static ProjectInfo? From(Autodesk.DataManagement.Model.Project? project)
        {
            var data = project?.Data;
            // Missing Data gives null, not an empty ProjectInfo.
            if (data == null) return null;

            return new ProjectInfo
            {
                Id = data.Id,
                Name = data.Attributes?.Name,
                WebUrl = data.Links?.Webview?.Href
            };
        }

        internal static List<ProjectInfo> FromList(Autodesk.DataManagement.Model.Projects? projects)
        {
            // Null input or null Data gives an empty list, but null entries are kept as a
            // ProjectInfo with every property null.
            return projects?.Data?.Select(d => new ProjectInfo
            {
                Id = d?.Id,
                Name = d?.Attributes?.Name,
                WebUrl = d?.Links?.Webview?.Href
            }).ToList() ?? new List<ProjectInfo>();
        }
    }
}
