namespace Connectivity.Connector.DataAdapter.Acc.Utils;

public static class Constants
{
    public static class EnvironmentNames
    {
        // Production environment names
        public const string Production = "Prd";

        // Staging environment names
        public const string Staging = "Stg";
        /// <summary>
        /// Two staging spellings exist, so matching an environment name must accept both.
        /// </summary>
        public const string StagingLong = "Staging";
    }

    public static class PropertyTypes
    {
        public const string System = "System";
        public const string CustomAttribute = "CustomAttribute";
        public const string ExtendedProperty = "ExtendedProperty";
    }

    public static class Protocols
    {
        public const string Https = "https";
    }

    public static class ErrorMessages
    {
        public const string CreateFileNoPermission = "You do not have permission to upload files to the Forma destination.";
        public const string CreateFolderNoPermission = "You do not have permission to create folders in the Forma destination.";
    }

    /// <summary>
    /// Single source of truth for all CA property keys written to Hub extended properties.
    /// </summary>
    public static class SystemPropertyKeys
    {
        /// <summary>
        /// These keys are written to and read from extended properties; renaming one breaks lookup
        /// of values already stored under the old key.
        /// </summary>
        public const string ItemName = "ItemName";
        public const string VersionName = "VersionName";
        public const string StorageUrn = "StorageUrn";
        public const string WebUrl = "WebUrl";
        public const string FolderName = "FolderName";
    }

    /// <summary>
    /// Field names used in ACC search/filter operations.
    /// </summary>
    public static class SearchFieldNames
    {
        /// <summary>
        /// The displayName field used when filtering folder contents by item name.
        /// </summary>
        public const string DisplayName = "attributes.displayName";
    }
}
