/*
 * Batch document lookup result: found documents in Results, per-item failures in Errors, with both
 * lists starting empty.
 */
using System.Collections.Generic;

namespace Autodesk.Acc.Client.Entities.Responses.Documents
{
    public class BatchGetDocumentsResponse
    {
        public List<DocumentResult> Results { get; set; } = new();
        public List<Objects.AccBatchGetError> Errors { get; set; } = new();
    }

    /// <summary>
    /// A document entry; IncludedVersion is null when no version data came with it.
    /// </summary>
    public class DocumentResult
    {
        public string? Urn { get; set; }
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? EntityType { get; set; }
        public string? TipVersionUrn { get; set; }
        public string? ParentFolderUrn { get; set; }
        /// <summary>
        /// Non-nullable, so it reads false when the value is absent.
        /// </summary>
        public bool Trashed { get; set; }
        public DocumentVersionResult? IncludedVersion { get; set; }
    }

    public class DocumentVersionResult
    {
        public string? Urn { get; set; }
        public string? Id { get; set; }
        /// <summary>
        /// Non-nullable int, so it reads 0 when the value is absent.
        /// </summary>
        public int VersionNumber { get; set; }
        public string? StorageUrn { get; set; }
        public string? MimeType { get; set; }
        public string? Name { get; set; }
    }
}
