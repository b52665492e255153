/*
 * Holds the fixed strings the client builds requests from: an extension version, a URN prefix,
 * resource type names, URL path segments and the names of paging query parameters.
 */
namespace Autodesk.Acc.Client.Utils;

internal static class Constants
{
    public const string ExtensionVersion = "1.0";

    public const string FirstVersionReferenceId = "1";

    /// <summary>
    /// Ends in a colon, so a suffix can be appended without adding a separator.
    /// </summary>
    public const string OssPrefix = "urn:adsk.objects:os.object:";

    public const string CustomAttributeDefinitions = "custom-attribute-definitions";

    /// <summary>
    /// Type strings in the form collection:namespace:type, one each for folders, file items and
    /// file versions.
    /// </summary>
    public static class ExtensionTypes
    {
        public const string Folder = "folders:autodesk.bim360:Folder";
        public const string FileItem = "items:autodesk.bim360:File";
        public const string FileVersion = "versions:autodesk.bim360:File";
    }

    public static class PathSegments
    {
        public const string Bim360DocsV1 = "bim360/docs/v1";
        public const string DmV3 = "dm/v3";
        public const string Projects = "projects";
        public const string Folders = "folders";
        public const string Versions = "versions";

        /// <summary>
        /// A colon after a collection name marks a batch action on that collection, as in
        /// versions:batch-get.
        /// </summary>
        public const string VersionsBatchGet = "versions:batch-get";
        public const string CustomAttributesBatchUpdate = "custom-attributes:batch-update";
        public const string ExtendedProperties = "extended-properties";
        public const string ExtendedPropertiesBatchGet = "extended-properties:batch-get";
        public const string Documents = "documents";
        public const string DocumentsBatchGet = "documents:batch-get";
        public const string FoldersBatchGet = "folders:batch-get";
    }

    /// <summary>
    /// Names of the limit and offset query parameters for paged listing.
    /// </summary>
    public static class QueryParameterNames
    {
        public const string Limit = "limit";
        public const string Offset = "offset";
    }
}
