/*
 * Request types for custom attributes: batch reads, batch value updates, and definition creation
 * and listing. The required properties force object initializers to set project and other
 * identifiers at compile time.
 */
using System.Collections.Generic;
using Autodesk.Acc.Client.Entities.Objects;

namespace Autodesk.Acc.Client.Entities.Requests
{
    public class BatchGetCustomAttributesRequest : BaseRequest
    {
        public required string ProjectId { get; set; }
        public List<string> Urns { get; set; } = new();
    }

    /// <summary>
    /// Updates attribute values on one version. Attributes starts empty, so an unset list sends no
    /// values.
    /// </summary>
    public class BatchUpdateCustomAttributesRequest : BaseRequest
    {
        public required string ProjectId { get; set; }
        public required string VersionId { get; set; }
        public List<CustomAttributeValue> Attributes { get; set; } = new();
    }

    public class CreateCustomAttributeDefinitionRequest : BaseRequest
    {
        public required string ProjectId { get; set; }
        public required string FolderId { get; set; }
        public required string Name { get; set; }
        public required string Type { get; set; }
        public List<string> ArrayValues { get; set; } = new();
    }

    /// <summary>
    /// A null Limit or Offset means that paging field is left unset.
    /// </summary>
    public class GetCustomAttributeDefinitionsRequest : BaseRequest
    {
        public required string ProjectId { get; set; }
        public required string FolderId { get; set; }
        public int? Limit { get; set; }
        public int? Offset { get; set; }
    }
}
