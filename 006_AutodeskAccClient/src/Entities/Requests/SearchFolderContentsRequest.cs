/*
 * Folder search input: one field name with its list of values, plus an optional page number.
 */
using System.Collections.Generic;

namespace Autodesk.Acc.Client.Entities.Requests
{
    public class SearchFolderContentsRequest : BaseRequest
    {
        public string? ProjectId { get; set; }
        public string? FolderId { get; set; }
        public string? FilterFieldName { get; set; }
        public List<string>? FilterValue { get; set; }
        public int? PageNumber { get; set; }
    }
}
