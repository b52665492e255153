/*
 * Folder contents listing request. All filters are nullable lists, so an unset filter stays null
 * rather than empty. Paging uses PageNumber and PageLimit, and IncludeHidden is optional.
 */
using System.Collections.Generic;
using Autodesk.DataManagement.Model;

namespace Autodesk.Acc.Client.Entities.Requests
{
    public class GetFolderContentsRequest : BaseRequest
    {
        public string? ProjectId { get; set; }
        public string? FolderId { get; set; }
        public List<FilterType>? FilterType { get; set; }
        public List<string>? FilterId { get; set; }
        public List<string>? FilterExtensionType { get; set; }
        public List<string>? FilterLastModifiedTimeRollup { get; set; }
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public bool? IncludeHidden { get; set; }
    }
}
