/*
 * Batch extended-property result. Each URN maps to a two-level dictionary whose leaf values stay
 * raw JTokens and are not typed. Errors lists failed lookups.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Autodesk.Acc.Client.Entities.Responses.ExtendedProperties
{
    public class BatchGetExtendedPropertiesResponse
    {
        public List<ExtendedPropertyResult> Results { get; set; } = new();
        public List<Objects.AccBatchGetError> Errors { get; set; } = new();
    }

    public class ExtendedPropertyResult
    {
        public string? Urn { get; set; }
        public Dictionary<string, Dictionary<string, JToken>> ExtendedProperties { get; set; } = new();
    }
}
