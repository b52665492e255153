/*
 * Batch request for extended properties. Each query pairs a URN with a namespace, and all of them
 * are scoped to one required project.
 */
using System.Collections.Generic;

namespace Autodesk.Acc.Client.Entities.Requests
{
    public class BatchGetExtendedPropertiesRequest : BaseRequest
    {
        public required string ProjectId { get; set; }
        public List<ExtendedPropertyQuery> Data { get; set; } = new();
    }

    public class ExtendedPropertyQuery
    {
        public required string Urn { get; set; }
        public required string Namespace { get; set; }
    }
}
