// Stand-in for the sync host's connector types (Autodesk.Vault.Connector.*), which can't be had:
// the adapter contract and models the host hands to a data adapter, its logging helper, and the
// token container the host's sign-in fills (sign-in itself is not rebuilt; the host part sets it).
using Microsoft.Extensions.Logging;

namespace Autodesk.Vault.Connector.Extensibility
{
    using Autodesk.Vault.Connector.Extensibility.Models;

    public enum FolderContentType
    {
        All,
        Folder,
        File
    }

    /// <summary>What the host calls on a data adapter; ids are the adapter's own.</summary>
    public interface IAdapter
    {
        string Type { get; }
        Task Init(Repository repository);
        Task<Entity> GetFileMaster(string fileMasterId);
        Task<File> CreateFile(string parentId, File file);
        Task<List<File>> CreateFiles(string parentId, IEnumerable<File> files);
        Task<File> SearchFile(string parentId, string fileName);
        Task<File> FindFileByName(string parentId, string fileName);
        Task<File> UpdateFile(string fileMasterId, File file);
        Task<IEnumerable<Entity>> GetFolderContents(string folderId, FolderContentType contentType = default, bool includeLinks = false,
            IReadOnlyCollection<string>? propertySysNames = null);
        Task<Entity> GetFolder(string folderId);
        Task<Entity> CreateFolder(string parentFolderId, string folderName);
        Task<Entity> EnsureFolderExists(string parentFolderId, string folderName);
        Task<Entity> FindSubfolderByName(string parentFolderId, string folderName);
        Task UpdateFolderProperties(string folderId, List<Property> properties);
    }
}

namespace Autodesk.Vault.Connector.Extensibility.Models
{
    public class Repository
    {
        /// <summary>Where the repository lives; for the cloud adapter, the hub id.</summary>
        public string? Location { get; set; }
    }

    public class Property
    {
        public string Key { get; set; } = "";
        public object? Value { get; set; }
        public string? Type { get; set; }
    }

    public class Entity
    {
        public string? Id { get; set; }
        public string? MasterId { get; set; }
        public List<Property>? Properties { get; set; }
        /// <summary>The adapter's own object behind the entity.</summary>
        public object? SourceObject { get; set; }
    }

    public class File : Entity
    {
        public string Name { get; set; } = "";
        /// <summary>The local file to send.</summary>
        public string? DownloadPath { get; set; }
        public string? Url { get; set; }
        public string? ParentId { get; set; }
    }

    public class AdapterException : Exception
    {
        public AdapterException(string message) : base(message)
        {
        }

        public AdapterException(string message, Exception? innerException) : base(message, innerException)
        {
        }
    }

    public class EntityAlreadyExistsException : AdapterException
    {
        public EntityAlreadyExistsException(string entityId, string message, Exception? innerException) : base(message, innerException)
        {
            EntityId = entityId;
        }

        public string EntityId { get; }
    }

    public class EntityNotFoundException : AdapterException
    {
        public EntityNotFoundException(string entityMasterId, string message, Exception? innerException) : base(message, innerException)
        {
            EntityMasterId = entityMasterId;
        }

        public string EntityMasterId { get; }
    }
}

namespace Autodesk.Vault.Connector.Common.Extensions
{
    public static class LoggerExtensions
    {
        /// <summary>The event id under which the host files an adapter's application events.</summary>
        public static readonly EventId AppEvent = new(5000, "AppEvent");

        public static void LogAppEvent(this ILogger logger, LogLevel level, string message, params object?[] args)
            => logger.Log(level, AppEvent, message, args);

        public static void LogAppEvent(this ILogger logger, LogLevel level, Exception? exception, string message, params object?[] args)
            => logger.Log(level, AppEvent, exception, message, args);
    }
}

namespace Autodesk.Vault.Connector.Common.Aps
{
    /// <summary>Holds the access token of the host's signed-in user.</summary>
    public sealed class ApsTokenContainer
    {
        public static ApsTokenContainer Instance { get; } = new();

        private ApsTokenContainer()
        {
        }

        public string AccessToken { get; set; } = "";
    }
}
