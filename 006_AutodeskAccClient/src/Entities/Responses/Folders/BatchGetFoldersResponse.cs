/*
 * Batch folder lookup result, with found folders in Results and failed lookups in Errors. In
 * FolderResult, the three bool flags read false when absent.
 */
using System.Collections.Generic;

namespace Autodesk.Acc.Client.Entities.Responses.Folders
{
    public class BatchGetFoldersResponse
    {
        public List<FolderResult> Results { get; set; } = new();
        public List<Objects.AccBatchGetError> Errors { get; set; } = new();
    }

    public class FolderResult
    {
        public string? Urn { get; set; }
        public string? Uuid { get; set; }
        public string? Name { get; set; }
        public string? ParentUrn { get; set; }
        public bool IsDeleted { get; set; }
        public bool Trashed { get; set; }
        public bool HasSubfolders { get; set; }
    }
}
