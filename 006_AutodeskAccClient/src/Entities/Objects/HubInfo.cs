/*
 * Maps Data Management hub payloads, a single Hub or a Hubs list, into HubInfo objects with id,
 * name, region text and self link.
 */
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Acc.Client.Entities.Objects
{
    public class HubInfo
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Region { get; set; }
        public string? Location { get; set; }

        internal static HubInfo? From(Autodesk.DataManagement.Model.Hub? hub)
        {
            var data = hub?.Data;
            if (data == null) return null;

            // Region becomes text through ToString, and Location takes the Href of the self link,
            // not a web view link.
            return new HubInfo
            {
                Id = data.Id,
                Name = data.Attributes?.Name,
                Region = data.Attributes?.Region.ToString(),
                Location = data.Links?.Self?.Href
            };
        }

        internal static List<HubInfo> FromList(Autodesk.DataManagement.Model.Hubs? hubs)
        {
            // Null hubs or null Data gives an empty list, but a null entry is kept as a HubInfo
            // with every property null.
            return hubs?.Data?.Select(d => new HubInfo
            {
                Id = d?.Id,
                Name = d?.Attributes?.Name,
                Region = d?.Attributes?.Region.ToString(),
                Location = d?.Links?.Self?.Href
            }).ToList() ?? new List<HubInfo>();
        }
    }
}
