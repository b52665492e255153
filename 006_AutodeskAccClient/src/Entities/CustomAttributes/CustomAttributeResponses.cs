/*
 * Holds response shapes for custom attributes: a paged list of attribute definitions, and a batch
 * lookup that returns versions with their attribute values. Successes and per-item failures come
 * back in separate lists.
 */
using System.Collections.Generic;
using Autodesk.Acc.Client.Entities.Objects;

namespace Autodesk.Acc.Client.Entities.CustomAttributes
{
    /// <summary>
    /// A version with its custom attribute values. Timestamps are kept as raw strings and are not
    /// parsed. Nullable fields stay null when absent.
    /// </summary>
    public class VersionWithCustomAttributesBatchGetResult
    {
        public string? Urn { get; set; }

        public string? ItemUrn { get; set; }

        public string? Name { get; set; }

        public string? Title { get; set; }

        public string? Number { get; set; }

        public string? CreateTime { get; set; }

        public string? CreateUserId { get; set; }

        public string? CreateUserName { get; set; }

        public string? LastModifiedTime { get; set; }

        public string? LastModifiedUserId { get; set; }

        public string? LastModifiedUserName { get; set; }

        public string? StorageUrn { get; set; }

        public long? StorageSize { get; set; }

        public string? EntityType { get; set; }

        public int? RevisionNumber { get; set; }

        public string? ProcessState { get; set; }

        public ApprovalStatusInfo? ApprovalStatus { get; set; }

        /// <summary>
        /// Starts as an empty list, so a freshly constructed result has no null collection.
        /// </summary>
        public List<CustomAttributeValue> CustomAttributes { get; set; } = new();

        public class ApprovalStatusInfo
        {
            public string? Label { get; set; }

            public string? Value { get; set; }
        }
    }

    public class GetCustomAttributeDefinitionsResponse
    {
        public PaginationInfo? Pagination { get; set; }

        public List<CustomAttributeDefinition> Results { get; set; } = new();
    }

    /// <summary>
    /// Found versions go to Results and failed lookups to Errors. Both start empty, so callers can
    /// check each list without null guards.
    /// </summary>
    public class BatchGetVersionWithCustomAttributesResponse
    {
        public List<VersionWithCustomAttributesBatchGetResult> Results { get; set; } = new();
        public List<AccBatchGetError> Errors { get; set; } = new();
    }
}
