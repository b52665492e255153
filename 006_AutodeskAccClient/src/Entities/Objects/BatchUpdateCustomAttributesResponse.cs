/*
 * Wraps the custom attribute values of a batch update; Results starts as an empty list rather than
 * null.
 */
using System.Collections.Generic;

namespace Autodesk.Acc.Client.Entities.Objects
{
    public class BatchUpdateCustomAttributesResponse
    {
        public List<CustomAttributeValue> Results { get; set; } = new List<CustomAttributeValue>();
    }
}
