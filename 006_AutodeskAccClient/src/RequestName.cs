/*
 * Names the requests that carry a logging identifier: each member has a LoggingId attribute whose
 * text equals the member name.
 */
using Autodesk.Acc.Client.Logging;

namespace Autodesk.Acc.Client
{
    /// <summary>
    /// Represents the names of different requests.
    /// </summary>
    public enum RequestName
    {
        /// <summary>
        /// Entries exist only for the custom attribute, extended property and batch document,
        /// folder and version operations. The plain hub, project, folder, item and version calls of
        /// IClient have none.
        /// </summary>
        [LoggingId("GetCustomAttributeDefinitions")]
        GetCustomAttributeDefinitions,
        
        [LoggingId("CreateCustomAttributeDefinition")]
        CreateCustomAttributeDefinition,

        [LoggingId("BatchGetVersions")]
        BatchGetVersions,

        [LoggingId("BatchUpdateVersionCustomAttributes")]
        BatchUpdateVersionCustomAttributes,

        [LoggingId("BatchGetExtendedProperties")]
        BatchGetExtendedProperties,

        [LoggingId("SetDocumentExtendedProperties")]
        SetDocumentExtendedProperties,

        [LoggingId("SetFolderExtendedProperties")]
        SetFolderExtendedProperties,

        [LoggingId("BatchGetDocuments")]
        BatchGetDocuments,

        [LoggingId("BatchGetFolders")]
        BatchGetFolders
    }
}
