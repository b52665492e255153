/*
 * Requests that set extended properties on a document or on a folder. Each has a required project
 * and target URN, and a string-keyed property map that starts empty.
 */
using System.Collections.Generic;

namespace Autodesk.Acc.Client.Entities.Requests
{
    public class SetDocumentExtendedPropertiesRequest : BaseRequest
    {
        public required string ProjectId { get; set; }
        public required string DocumentUrn { get; set; }
        public Dictionary<string, object> Properties { get; set; } = new();
    }

    public class SetFolderExtendedPropertiesRequest : BaseRequest
    {
        public required string ProjectId { get; set; }
        public required string FolderUrn { get; set; }
        public Dictionary<string, object> Properties { get; set; } = new();
    }
}
