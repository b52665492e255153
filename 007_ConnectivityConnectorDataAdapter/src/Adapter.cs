/*
 * Adapts an ACC hub to the connector's IAdapter contract, turning scoped folder and file ids into
 * project ids and URNs and back. Init takes a client for the hub named by repository.Location and
 * builds the services that every other public method uses, so it has to run first. File operations
 * upload a local file as a new item or successor version, then write custom attributes and
 * extended properties onto the new version before mapping the result to a File. Folder operations
 * page through folder contents and map folders and items to Entity objects. Custom attribute
 * definitions are cached per folder, and HTTP failures are rethrown as AdapterException.
 */
using Autodesk.Acc.Client;
using Autodesk.Acc.Client.Entities.Objects;
using Autodesk.DataManagement;
using Autodesk.DataManagement.Model;
using Autodesk.Vault.Connector.Common.Extensions;
using Autodesk.Vault.Connector.Extensibility;
using Autodesk.Vault.Connector.Extensibility.Models;
using Connectivity.Connector.DataAdapter.Acc.Models;
using Connectivity.Connector.DataAdapter.Acc.Services;
using Connectivity.Connector.DataAdapter.Acc.Utils;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net.Http;

namespace Connectivity.Connector.DataAdapter.Acc;

public class Adapter : Autodesk.Vault.Connector.Extensibility.IAdapter
{
    public string Type => "Adsk.ACC";

    private readonly ILogger<Adapter> _logger;
    private readonly IClientManager _clientManager;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// The services and _hubId are assigned only in Init; until then they are null, and any
    /// operation called earlier fails with NullReferenceException when it reaches a service.
    /// </summary>
    private HubService _hubService;
    private FolderService _folderService;
    private ItemService _itemService;
    private VersionService _versionService;
    private StorageService _storageService;
    private CustomAttributeService _customAttributeService;
    private ExtendedPropertyService _extendedPropertyService;
    /// <summary>
    /// Holds repository.Location once Init succeeds; of the services, only FolderService receives
    /// it.
    /// </summary>
    private string _hubId;
    /// <summary>
    /// Maps a folder id to one shared load of that folder's custom attribute definitions, keyed by
    /// name. Keys use ordinal comparison, so folder ids that differ only by case get separate
    /// entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<ReadOnlyDictionary<string, CustomAttributeDefinition>>>> _customAttributeDefinitionsByFolderUrn = new(StringComparer.Ordinal);

    /// <summary>
    /// Only stores the dependencies, after rejecting a null one with ArgumentNullException; no
    /// client or service exists until Init.
    /// </summary>
    public Adapter(
        ILogger<Adapter> logger,
        IClientManager clientManager,
        IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(clientManager);
        ArgumentNullException.ThrowIfNull(configuration);

        _logger = logger;
        _clientManager = clientManager;
        _configuration = configuration;
    }

    /// <summary>
    /// Rejects a null repository or an empty Location, then asks the client manager for a client
    /// keyed by that Location. A null client throws InvalidOperationException before any field
    /// changes, so a failed Init leaves the services unset.
    /// </summary>
    public async Task Init(Repository repository)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentException.ThrowIfNullOrEmpty(repository.Location, nameof(repository.Location));

        var client = _clientManager.GetClient(repository.Location);
        if (client is null)
        {
            throw new InvalidOperationException($"Failed to create Forma client for hub: {repository.Location}");
        }
        // The hub id is recorded only after a client was obtained for it.
        _hubId = repository.Location;

        _hubService = new HubService(client, _logger);
        // StorageService is built before ItemService and VersionService because both take this
        // same instance.
        _storageService = new StorageService(client, _logger);
        _folderService = new FolderService(client, _logger, _hubId);
        _itemService = new ItemService(client, _logger, _storageService);
        _versionService = new VersionService(client, _logger, _storageService);
        _customAttributeService = new CustomAttributeService(client, _logger);
        _extendedPropertyService = new ExtendedPropertyService(client, _logger);

        _logger.LogAppEvent(LogLevel.Information,
            "Initialized ACC adapter for hub {HubId}", _hubId ?? "(not configured)");

        // No asynchronous work happens here; awaiting a completed task returns at once and keeps
        // the Task-returning signature.
        await Task.CompletedTask;
    }

    #region File Operations

    /// <summary>
    /// Parses the scoped id, loads the item and maps it, then appends the item's extended
    /// properties, if any exist, as ExtendedProperty-typed entries. Only HttpRequestException is
    /// wrapped; a parse failure or any other exception reaches the caller unchanged.
    /// </summary>
    public async Task<Entity> GetFileMaster(string fileMasterId)
    {
        if (string.IsNullOrEmpty(fileMasterId))
        {
            throw new AdapterException("fileMasterId is empty");
        }

        try
        {
            var (projectId, fileUrn) = AccUrnHelper.ParseFileId(fileMasterId);
            var accItem = await _itemService.GetItem(projectId, fileUrn);
            var entity = MapToEntity(projectId, accItem);

            var extendedProps = await _extendedPropertyService.GetFileExtendedPropertiesByMasterUrnAsync(projectId, fileUrn);
            if (extendedProps is not null)
            {
                // MapToEntity always sets Properties, so this only guards a null list.
                entity.Properties ??= [];
                // The keys mirror the switch in ApplyExtendedPropertiesAsync, so values read here
                // can be written back. PDM_TARGET_FILE_VERSION is the exception: on write it is
                // resolved from the version, not taken from a property.
                AddExtendedProperty(entity.Properties, "PDM_SOURCE_TYPE", extendedProps.SourceType);
                AddExtendedProperty(entity.Properties, "PDM_SOURCE_ID", extendedProps.SourceId);
                AddExtendedProperty(entity.Properties, "PDM_FOLDER_PATH", extendedProps.FolderPath);
                AddExtendedProperty(entity.Properties, "PDM_SYNC_MAPPING_ID", extendedProps.SyncMappingId);
                AddExtendedProperty(entity.Properties, "PDM_MASTER_ID", extendedProps.FileMasterId);
                AddExtendedProperty(entity.Properties, "PDM_FILE_VERSION_ID", extendedProps.FileVersionId);
                AddExtendedProperty(entity.Properties, "PDM_FILE_VERSION", extendedProps.FileVersion);
                AddExtendedProperty(entity.Properties, "PDM_TARGET_FILE_VERSION", extendedProps.TargetFileVersion);
            }

            return entity;
        }
        catch (HttpRequestException ex)
        {
            throw new AdapterException($"GetFileMaster failed for fileMasterId:{fileMasterId}", ex);
        }
    }

    public async Task<File> CreateFile(string parentId, File file)
    {
        if (string.IsNullOrEmpty(parentId))
        {
            throw new AdapterException("Cannot create file: no parent folder specified.");
        }

        if (file is null)
        {
            throw new AdapterException("Cannot create file: no file provided.");
        }

        // Parsing happens outside the try, so a malformed parentId is not turned into
        // AdapterException.
        var (projectId, folderUrn) = AccUrnHelper.ParseFolderId(parentId);

        try
        {
            // The AdapterException thrown here is passed through unchanged by the first catch
            // clause, not wrapped again as an I/O or API failure.
            if (string.IsNullOrEmpty(file.DownloadPath) || !System.IO.File.Exists(file.DownloadPath))
            {
                throw new AdapterException(
                    $"File not found or path is empty: '{file.DownloadPath}'");
            }

            // The stream stays open until the method returns, covering both the upload and the
            // property writes. FileShare.Read lets other readers open the file meanwhile.
            await using var fileStream = new System.IO.FileStream(
                file.DownloadPath,
                System.IO.FileMode.Open,
                System.IO.FileAccess.Read,
                System.IO.FileShare.Read);

            var accItem = await _itemService.CreateItemWithFile(
                projectId,
                folderUrn,
                file.Name,
                fileStream);

            // A property failure after the upload leaves the new item in place; the exception
            // still propagates.
            await ApplyFilePropertiesAsync(projectId, folderUrn, accItem, file.Properties);
            // No signed URL is passed, so the returned File has a null Url and an empty
            // DownloadPath.
            return MapToFile(projectId, accItem, null);
        }
        catch (AdapterException)
        {
            throw;
        }
        catch (HttpRequestException ex) when (IsForbiddenException(ex))
        {
            throw new AdapterException(
                Constants.ErrorMessages.CreateFileNoPermission, ex);
        }
        catch (HttpRequestException ex)
        {
            throw new AdapterException($"CreateFile API call failed for file: {file.Name}", ex);
        }
        catch (System.IO.IOException ex)
        {
            throw new AdapterException($"Failed to read file: {file.DownloadPath}", ex);
        }
    }

    public async Task<List<File>> CreateFiles(string parentId, IEnumerable<File> files)
    {
        // The empty-list check runs before the parentId check, so a null parentId with no files
        // still gets AdapterException. Any() enumerates files once and the loop enumerates them
        // again.
        if (files is null || !files.Any())
        {
            throw new AdapterException("Cannot create file: no files provided. Forma items require at least one file.");
        }

        ArgumentException.ThrowIfNullOrEmpty(parentId, nameof(parentId));

        var (projectId, folderUrn) = AccUrnHelper.ParseFolderId(parentId);

        var createdFiles = new List<File>();

        // Files are uploaded one at a time in input order. The first failure throws, the list is
        // discarded, and items already created stay in ACC.
        foreach (var file in files)
        {
            try
            {
                if (string.IsNullOrEmpty(file.DownloadPath) || !System.IO.File.Exists(file.DownloadPath))
                {
                    throw new AdapterException(
                        $"File not found or path is empty: '{file.DownloadPath}'");
                }

                await using var fileStream = new System.IO.FileStream(
                    file.DownloadPath,
                    System.IO.FileMode.Open,
                    System.IO.FileAccess.Read,
                    System.IO.FileShare.Read);

                var accItem = await _itemService.CreateItemWithFile(
                    projectId,
                    folderUrn,
                    file.Name,
                    fileStream);

                await ApplyFilePropertiesAsync(projectId, folderUrn, accItem, file.Properties);

                var createdFile = MapToFile(projectId, accItem, null);
                createdFiles.Add(createdFile);
            }
            catch (AdapterException)
            {
                throw;
            }
            catch (HttpRequestException ex) when (IsForbiddenException(ex))
            {
                throw new AdapterException(
                    Constants.ErrorMessages.CreateFileNoPermission, ex);
            }
            catch (HttpRequestException ex)
            {
                throw new AdapterException($"CreateFile API call failed for file: {file.Name}", ex);
            }
            catch (System.IO.IOException ex)
            {
                throw new AdapterException($"Failed to read file: {file.DownloadPath}", ex);
            }
        }

        return createdFiles;
    }

    public async Task<File> SearchFile(string parentId, string fileName)
    {
        ArgumentException.ThrowIfNullOrEmpty(parentId, nameof(parentId));
        ArgumentException.ThrowIfNullOrEmpty(fileName, nameof(fileName));

        var (projectId, folderUrn) = AccUrnHelper.ParseFolderId(parentId);

        try
        {
            // The name search can return items outside this folder. Only items whose ParentId
            // equals folderUrn ordinally are kept, and the first one wins. No match gives null.
            var items = await _itemService.FindAllItemsByName(projectId, folderUrn, fileName);
            var matchingItem = items.FirstOrDefault(item => item.ParentId == folderUrn);

            return matchingItem is not null
                ? MapToFile(projectId, matchingItem, null)
                : null;
        }
        catch (HttpRequestException ex)
        {
            throw new AdapterException($"SearchFile failed for parentId:{parentId}, fileName:{fileName}", ex);
        }
    }

    public async Task<File> FindFileByName(string parentId, string fileName)
    {
        ArgumentException.ThrowIfNullOrEmpty(parentId, nameof(parentId));
        ArgumentException.ThrowIfNullOrEmpty(fileName, nameof(fileName));

        var (projectId, folderUrn) = AccUrnHelper.ParseFolderId(parentId);

        try
        {
            // Unlike SearchFile, this pages the folder listing itself and compares names
            // case-insensitively.
            var itemInfo = await FindItemInPagedContents(projectId, folderUrn, fileName);
            if (itemInfo is null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(itemInfo.TipVersionId))
            {
                _logger.LogAppEvent(LogLevel.Warning, "Item '{ItemId}' in folder '{FolderUrn}' has no tip version ID; returned File.Id will be null",
                    itemInfo.Id, folderUrn);
            }
            // Only id, name, tip version and parent are known here, so the mapped File has no
            // version name, storage URN, web URL or custom attributes; its Name falls back to
            // ItemName.
            var accItem = new AccItem
            {
                Id = itemInfo.Id,
                ItemName = itemInfo.ItemName,
                VersionId = itemInfo.TipVersionId,
                ParentId = folderUrn
            };
            return MapToFile(projectId, accItem, null);
        }
        catch (InvalidOperationException ex)
        {
            throw new AdapterException($"FindFileByName failed for parentId:{parentId}, fileName:{fileName}", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new AdapterException($"FindFileByName failed for parentId:{parentId}, fileName:{fileName}", ex);
        }
    }

    public async Task<File> UpdateFile(string fileMasterId, File file)
    {
        ArgumentException.ThrowIfNullOrEmpty(fileMasterId, nameof(fileMasterId));
        ArgumentNullException.ThrowIfNull(file);

        // file.ParentId is treated as a raw folder URN: it is scoped with the project id from
        // fileMasterId, and below it also keys the custom attribute definition cache.
        var (projectId, fileUrn) = AccUrnHelper.ParseFileId(fileMasterId);
        var parentId = AccUrnHelper.BuildFolderId(projectId, file.ParentId);

        AccItem existing;
        // The existing item is fetched first so that its current version metadata can be carried
        // into the successor version. A 404 gets its own message.
        try
        {
            existing = await _itemService.GetItem(projectId, fileUrn);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            throw new AdapterException(
                $"UpdateFile failed: target item '{fileMasterId}' no longer exists in project '{projectId}'.", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new AdapterException($"UpdateFile failed for fileMasterId:{fileMasterId}", ex);
        }

        try
        {
            if (string.IsNullOrEmpty(file.DownloadPath) || !System.IO.File.Exists(file.DownloadPath))
            {
                throw new AdapterException(
                    $"File not found or path is empty: '{file.DownloadPath}'");
            }

            // GetItem returning null is tolerated here, in which case null metadata is passed on.
            var currentVersionMetadata = existing?.CurrentVersion?.Metadata;

            await using var fileStream = new System.IO.FileStream(
                file.DownloadPath,
                System.IO.FileMode.Open,
                System.IO.FileAccess.Read,
                System.IO.FileShare.Read);

            // This call receives the scoped parentId, while CreateItemWithFile receives the bare
            // folder URN.
            var accItem = await _itemService.CreateSuccessorItemVersion(
                projectId,
                parentId,
                file.Name,
                fileStream,
                fileUrn,
                currentVersionMetadata);

            await ApplyFilePropertiesAsync(projectId, file.ParentId, accItem, file.Properties);
            return MapToFile(projectId, accItem, null);
        }
        catch (AdapterException)
        {
            throw;
        }
        catch (HttpRequestException ex) when (IsForbiddenException(ex))
        {
            throw new AdapterException(
                Constants.ErrorMessages.CreateFileNoPermission, ex);
        }
        catch (HttpRequestException ex)
        {
            throw new AdapterException($"UpdateFile failed for fileMasterId:{fileMasterId}", ex);
        }
        catch (System.IO.IOException ex)
        {
            throw new AdapterException($"Failed to read file: {file.DownloadPath}", ex);
        }
    }

    #endregion

    #region Folder Operations

    public async Task<IEnumerable<Entity>> GetFolderContents(
        string folderId,
        Autodesk.Vault.Connector.Extensibility.FolderContentType contentType = default,
        bool includeLinks = false,
        IReadOnlyCollection<string> propertySysNames = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(folderId, nameof(folderId));

        var (projectId, folderUrn) = AccUrnHelper.ParseFolderId(folderId);

        try
        {
            // The folder service returns every page in one result; the filtering below works only
            // on that full result.
            var folderContents = await _folderService.GetAllFolderContents(projectId, folderUrn, 200);
            var entities = new List<Entity>();

            // Add folders
            if (contentType == Autodesk.Vault.Connector.Extensibility.FolderContentType.All ||
                contentType == Autodesk.Vault.Connector.Extensibility.FolderContentType.Folder)
            {
                // Folders with an empty Id are skipped. Items below are mapped without that check.
                foreach (var folder in folderContents.Folders.Where(f => !string.IsNullOrEmpty(f.Id)))
                {
                    entities.Add(MapFolderToEntity(projectId, folder));
                }
            }

            // Add items (files)
            if (contentType == Autodesk.Vault.Connector.Extensibility.FolderContentType.All ||
                contentType == Autodesk.Vault.Connector.Extensibility.FolderContentType.File)
            {
                foreach (var item in folderContents.Items)
                {
                    // MapItemToEntity sets VersionName to the item name, so each item entity
                    // carries a VersionName property equal to its name.
                    entities.Add(MapItemToEntity(projectId, folderUrn, item));
                }
            }

            return entities;
        }
        catch (InvalidOperationException ex)
        {
            throw new AdapterException($"GetFolderContents failed for folderId:{folderId}", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new AdapterException($"GetFolderContents failed for folderId:{folderId}", ex);
        }
    }

    public async Task<Entity> GetFolder(string folderId)
    {
        ArgumentException.ThrowIfNullOrEmpty(folderId, nameof(folderId));

        var (projectId, folderUrn) = AccUrnHelper.ParseFolderId(folderId);

        try
        {
            // A missing folder gives null with a warning rather than an error, and so does a
            // folder the second call returns no data for.
            if (!await _folderService.FolderExistsAsync(projectId, folderUrn))
            {
                _logger.LogAppEvent(LogLevel.Warning,
                    "Folder '{FolderUrn}' (scoped ID '{FolderId}') absent in ACC — treating as non-existent",
                    folderUrn, folderId);
                return null;
            }

            var folder = await _folderService.GetFolder(projectId, folderUrn);
            if (folder is null)
            {
                _logger.LogAppEvent(LogLevel.Warning,
                    "Folder '{FolderUrn}' (scoped ID '{FolderId}') returned no data from GetFolder — treating as non-existent",
                    folderUrn, folderId);
                return null;
            }

            return MapFolderToEntity(projectId, folder);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException)
        {
            throw new AdapterException($"GetFolder failed for folderId:{folderId}", ex);
        }
    }

    public async Task<Entity> CreateFolder(string parentFolderId, string folderName)
    {
        ArgumentException.ThrowIfNullOrEmpty(parentFolderId, nameof(parentFolderId));
        ArgumentException.ThrowIfNullOrEmpty(folderName, nameof(folderName));

        var (projectId, parentFolderUrn) = AccUrnHelper.ParseFolderId(parentFolderId);

        try
        {
            // Any HttpRequestException is wrapped with the original as InnerException;
            // EnsureFolderExists depends on that to detect a 409.
            var folder = await _folderService.CreateFolder(projectId, parentFolderUrn, folderName);

            return MapFolderToEntity(projectId, folder);
        }
        catch (InvalidOperationException ex)
        {
            throw new AdapterException($"CreateFolder failed for parentFolderId:{parentFolderId}, folderName:{folderName}", ex);
        }
        catch (HttpRequestException ex) when (IsForbiddenException(ex))
        {
            throw new AdapterException(
                Constants.ErrorMessages.CreateFolderNoPermission, ex);
        }
        catch (HttpRequestException ex)
        {
            throw new AdapterException($"CreateFolder failed for parentFolderId:{parentFolderId}, folderName:{folderName}", ex);
        }
    }

    public async Task<Entity> EnsureFolderExists(string parentFolderId, string folderName)
    {
        ArgumentException.ThrowIfNullOrEmpty(parentFolderId, nameof(parentFolderId));
        ArgumentException.ThrowIfNullOrEmpty(folderName, nameof(folderName));

        // Try to find existing folder first
        var existingFolder = await FindSubfolderByName(parentFolderId, folderName);
        if (existingFolder is not null)
        {
            return existingFolder;
        }

        try
        {
            return await CreateFolder(parentFolderId, folderName);
        }
        catch (AdapterException ex) when (IsConflictException(ex.InnerException))
        {
            existingFolder = await FindSubfolderByName(parentFolderId, folderName);
            if (existingFolder is not null)
            {
                return existingFolder;
            }

            throw new AdapterException(
                $"EnsureFolderExists hit conflict and could not re-resolve folder for parentFolderId:{parentFolderId}, folderName:{folderName}",
                ex.InnerException);
        }
    }

    /// <summary>
    /// Only the exception itself is checked, not its inner exceptions. A null argument matches
    /// neither pattern and gives false.
    /// </summary>
    private static bool IsConflictException(Exception ex)
    {
        if (ex is ServiceApiException { HttpResponseMessage.StatusCode: System.Net.HttpStatusCode.Conflict })
        {
            return true;
        }

        return ex is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Conflict };
    }

    public async Task<Entity> FindSubfolderByName(string parentFolderId, string folderName)
    {
        ArgumentException.ThrowIfNullOrEmpty(parentFolderId, nameof(parentFolderId));
        ArgumentException.ThrowIfNullOrEmpty(folderName, nameof(folderName));

        var (projectId, parentFolderUrn) = AccUrnHelper.ParseFolderId(parentFolderId);

        try
        {
            var folder = await FindFolderInPagedContents(projectId, parentFolderUrn, folderName);

            return folder is not null
                ? MapFolderToEntity(projectId, folder)
                : null;
        }
        catch (InvalidOperationException ex)
        {
            throw new AdapterException($"FindSubfolderByName failed for parentFolderId:{parentFolderId}, folderName:{folderName}", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new AdapterException($"FindSubfolderByName failed for parentFolderId:{parentFolderId}, folderName:{folderName}", ex);
        }
    }

    private async Task<FolderInfo> FindFolderInPagedContents(string projectId, string folderUrn, string folderName)
    {
        // Pages start at 0 and are read one at a time, stopping at the first case-insensitive name
        // match. A match on page 2 costs three calls (pages 0, 1 and 2); no match costs a call for
        // every page.
        var pageNumber = 0;

        while (true)
        {
            var folderContents = await _folderService.GetFolderContents(
                projectId,
                folderUrn,
                pageNumber: pageNumber,
                filterType: [FilterType.Folders]);
            // Folders with an empty Id can never match, even when the name does.
            var match = folderContents.Folders
                .Where(f => !string.IsNullOrEmpty(f.Id))
                .FirstOrDefault(f => string.Equals(f.Name, folderName, StringComparison.OrdinalIgnoreCase));

            if (match is not null)
            {
                return match;
            }

            if (!folderContents.HasNextPage)
            {
                return null;
            }

            pageNumber++;
        }
    }

    private async Task<ItemInfo> FindItemInPagedContents(string projectId, string folderUrn, string fileName)
    {
        // Same paging as FindFolderInPagedContents, but it requests items only and compares
        // ItemName.
        var pageNumber = 0;

        while (true)
        {
            var folderContents = await _folderService.GetFolderContents(
                projectId,
                folderUrn,
                pageNumber: pageNumber,
                filterType: [FilterType.Items]);
            var match = folderContents.Items
                .Where(i => !string.IsNullOrEmpty(i.Id))
                .FirstOrDefault(i => string.Equals(i.ItemName, fileName, StringComparison.OrdinalIgnoreCase));

            if (match is not null)
            {
                return match;
            }

            if (!folderContents.HasNextPage)
            {
                return null;
            }

            pageNumber++;
        }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// A folder entity has only an Id and a FolderName property; MasterId and SourceObject stay
    /// unset.
    /// </summary>
    private static Entity MapFolderToEntity(string projectId, FolderInfo folder)
    {
        return new Entity
        {
            Id = AccUrnHelper.BuildFolderId(projectId, folder.Id),
            Properties =
            [
                new Property
                {
                    Key = Constants.SystemPropertyKeys.FolderName,
                    Value = folder.Name,
                    Type = Constants.PropertyTypes.System
                }
            ]
        };
    }

    private static Entity MapItemToEntity(string projectId, string parentFolderUrn, Autodesk.Acc.Client.Entities.Objects.ItemInfo item)
    {
        // The listing gives no separate version name, so the item name serves as both.
        return MapToEntity(
            projectId,
            new AccItem
            {
                Id = item.Id,
                ItemName = item.ItemName,
                VersionName = item.ItemName,
                VersionId = item.TipVersionId,
                ParentId = parentFolderUrn
            });
    }

    private static Entity MapToEntity(string projectId, AccItem accItem)
    {
        // ItemName is always added, even when null. The other system properties are added only
        // when non-empty.
        var properties = new List<Property>
        {
            new()
            {
                Key = Constants.SystemPropertyKeys.ItemName,
                Value = accItem.ItemName,
                Type = Constants.PropertyTypes.System
            }
        };

        if (!string.IsNullOrEmpty(accItem.VersionName))
        {
            properties.Add(new Property
            {
                Key = Constants.SystemPropertyKeys.VersionName,
                Value = accItem.VersionName,
                Type = Constants.PropertyTypes.System
            });
        }

        if (!string.IsNullOrEmpty(accItem.StorageUrn))
        {
            properties.Add(new Property
            {
                Key = Constants.SystemPropertyKeys.StorageUrn,
                Value = accItem.StorageUrn,
                Type = Constants.PropertyTypes.System
            });
        }

        if (!string.IsNullOrEmpty(accItem.WebUrl))
        {
            properties.Add(new Property
            {
                Key = Constants.SystemPropertyKeys.WebUrl,
                Value = accItem.WebUrl,
                Type = Constants.PropertyTypes.System
            });
        }

        return new Entity
        {
            Id = !string.IsNullOrEmpty(accItem.VersionId) ? AccUrnHelper.BuildVersionId(projectId, accItem.VersionId) : null,
            MasterId = AccUrnHelper.BuildFileId(projectId, accItem.Id),
            Properties = properties,
            SourceObject = accItem
        };
    }

    private static void AddExtendedProperty(List<Property> properties, string key, object value)
    {
        // Only null is skipped: an empty string or a zero is still added.
        if (value is null)
        {
            return;
        }

        properties.Add(new Property
        {
            Key = key,
            Value = value,
            Type = Constants.PropertyTypes.ExtendedProperty
        });
    }

    private static File MapToFile(string projectId, AccItem accItem, string signedUrl)
    {
        var properties = new List<Property>
        {
            new()
            {
                Key = Constants.SystemPropertyKeys.ItemName,
                Value = accItem.ItemName,
                Type = Constants.PropertyTypes.System
            }
        };

        if (!string.IsNullOrEmpty(accItem.VersionName))
        {
            properties.Add(new Property
            {
                Key = Constants.SystemPropertyKeys.VersionName,
                Value = accItem.VersionName,
                Type = Constants.PropertyTypes.System
            });
        }

        if (!string.IsNullOrEmpty(accItem.StorageUrn))
        {
            properties.Add(new Property
            {
                Key = Constants.SystemPropertyKeys.StorageUrn,
                Value = accItem.StorageUrn,
                Type = Constants.PropertyTypes.System
            });
        }

        if (!string.IsNullOrEmpty(accItem.WebUrl))
        {
            properties.Add(new Property
            {
                Key = Constants.SystemPropertyKeys.WebUrl,
                Value = accItem.WebUrl,
                Type = Constants.PropertyTypes.System
            });
        }

        // Attributes with an empty name are dropped. The rest become CustomAttribute properties,
        // keyed by attribute name.
        if (accItem.CustomAttributes is not null)
        {
            foreach (var ca in accItem.CustomAttributes)
            {
                if (!string.IsNullOrEmpty(ca.Name))
                {
                    properties.Add(new Property
                    {
                        Key = ca.Name,
                        Value = ca.Value,
                        Type = Constants.PropertyTypes.CustomAttribute
                    });
                }
            }
        }

        return new File
        {
            Name = accItem.VersionName ?? accItem.ItemName ?? string.Empty,
            DownloadPath = string.Empty,
            Url = signedUrl,
            Id = !string.IsNullOrEmpty(accItem.VersionId) ? AccUrnHelper.BuildVersionId(projectId, accItem.VersionId) : null,
            MasterId = AccUrnHelper.BuildFileId(projectId, accItem.Id),
            Properties = properties,
            SourceObject = accItem
        };
    }

    private async Task ApplyCustomAttributesAsync(
        string projectId,
        string folderId,
        AccItem accItem,
        List<Property> properties)
    {
        // Definitions are looked up by property key, case-insensitively. Properties with no
        // matching definition are skipped silently. For example, with keys "Material" and
        // "Unknown" and only Material defined, one value is sent.
        var definitionsByName = await GetCustomAttributeDefinitionsByNameAsync(projectId, folderId).ConfigureAwait(false);
        var customAttributeValues = new List<CustomAttributeValue>();

        foreach (var property in properties)
        {
            if (!definitionsByName.TryGetValue(property.Key, out var definition))
            {
                continue;
            }

            try
            {
                // Only InvalidOperationException from conversion is logged and skipped; any other
                // exception aborts the whole update.
                var attributeValue = property.Value.ConvertToAttributeValue(definition);
                var customAttributeValue = new CustomAttributeValue
                {
                    Id = definition.Id,
                    Value = attributeValue
                };

                customAttributeValues.Add(customAttributeValue);
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogAppEvent(LogLevel.Warning, "Skipping attribute '{AttributeName}': {Reason}",
                    property.Key, ex.Message);
            }
        }

        // The service is called only when at least one value converted. Its result replaces
        // accItem.CustomAttributes, so MapToFile reports what the service returned.
        if (customAttributeValues.Count > 0)
        {
            var updatedValues = await _customAttributeService.UpdateVersionCustomAttributesAsync(
                projectId,
                accItem.VersionId,
                customAttributeValues);

            accItem.CustomAttributes = updatedValues;
        }
    }

    internal async Task<IReadOnlyDictionary<string, CustomAttributeDefinition>> GetCustomAttributeDefinitionsByNameAsync(string projectId, string folderId)
    {
        // Definitions are cached per folder id only, so the project id of the first caller for a
        // folder decides what is loaded. Lazy with ExecutionAndPublication makes concurrent
        // callers for the same folder share one load instead of each calling the service. A
        // faulted load is dropped from the cache, so a later call for that folder loads again.
        var lazyTask = _customAttributeDefinitionsByFolderUrn.GetOrAdd(folderId, _ =>
            new Lazy<Task<ReadOnlyDictionary<string, CustomAttributeDefinition>>>(
                () => LoadCustomAttributeDefinitionsAsync(projectId, folderId),
                LazyThreadSafetyMode.ExecutionAndPublication));

        try
        {
            // Every caller awaits the same Task, so a failure reaches all concurrent waiters.
            return await lazyTask.Value.ConfigureAwait(false);
        }
        catch
        {
            // The key-and-value overload removes the entry only while it still holds this Lazy. A
            // fresh entry that another caller added after the failure is left alone.
            _customAttributeDefinitionsByFolderUrn.TryRemove(KeyValuePair.Create(folderId, lazyTask));
            throw;
        }
    }

    private async Task<ReadOnlyDictionary<string, CustomAttributeDefinition>> LoadCustomAttributeDefinitionsAsync(string projectId, string folderId)
    {
        var definitions = await _customAttributeService.GetCustomAttributeDefinitionsAsync(projectId, folderId, 100).ConfigureAwait(false);

        // ToDictionary throws when two definitions have names differing only by case, or a null
        // name. That fault makes the caller drop the cache entry, so the next call loads again.
        var map = definitions.ToDictionary(d => d.Name, d => d, StringComparer.OrdinalIgnoreCase);

        return new ReadOnlyDictionary<string, CustomAttributeDefinition>(map);
    }

    /// <summary>
    /// Splits by Type, keeping input order. Properties of any other type, such as System ones,
    /// appear in neither list and are ignored.
    /// </summary>
    private static (List<Property> ExtendedProperties, List<Property> CustomProperties) PartitionProperties(List<Property> properties)
    {
        var extendedProperties = new List<Property>();
        var customProperties = new List<Property>();

        foreach (var property in properties)
        {
            if (property.Type == Constants.PropertyTypes.ExtendedProperty)
            {
                extendedProperties.Add(property);
            }
            else if (property.Type == Constants.PropertyTypes.CustomAttribute)
            {
                customProperties.Add(property);
            }
        }

        return (extendedProperties, customProperties);
    }

    private async Task ApplyFilePropertiesAsync(
        string projectId,
        string folderUrn,
        AccItem accItem,
        List<Property> properties)
    {
        // Nothing is written when there are no properties or no version id, and in neither case is
        // anything logged, so the properties are lost.
        if (properties is null || properties.Count == 0)
        {
            return;
        }

        if (string.IsNullOrEmpty(accItem.VersionId))
        {
            return;
        }

        (var extendedProperties, var customProperties) = PartitionProperties(properties);

        // Custom attributes are written before extended properties. A failure in the first step
        // means the second never runs.
        if (customProperties.Count > 0)
        {
            await ApplyCustomAttributesAsync(projectId, folderUrn, accItem, customProperties);
        }

        if (extendedProperties.Count > 0)
        {
            // Extended properties are attached to both the version and the item lineage, so a
            // missing item id is an error here, not a skip.
            if (string.IsNullOrEmpty(accItem.Id))
            {
                throw new AdapterException(
                    $"Forma invariant violated: lineage URN missing for version {accItem.VersionId}");
            }

            await ApplyExtendedPropertiesAsync(projectId, accItem, extendedProperties);
        }
    }

    public async Task UpdateFolderProperties(string folderId, List<Property> properties)
    {
        ArgumentException.ThrowIfNullOrEmpty(folderId, nameof(folderId));

        if (properties is null || properties.Count == 0)
        {
            return;
        }

        // Only ExtendedProperty-typed entries count. The file-only keys and any unknown keys are
        // ignored by the switch below.
        var folderPropertyList = properties
            .Where(p => p.Type == Constants.PropertyTypes.ExtendedProperty)
            .ToList();

        if (folderPropertyList.Count == 0)
        {
            return;
        }

        var (projectId, folderUrn) = AccUrnHelper.ParseFolderId(folderId);

        var extendedProps = new FolderExtendedProperties();

        // For duplicate keys the last one wins. A non-string value becomes null through 'as
        // string'. If no key is recognized, the service still gets an empty
        // FolderExtendedProperties.
        foreach (var property in folderPropertyList)
        {
            switch (property.Key)
            {
                case "PDM_SOURCE_TYPE":
                    extendedProps.SourceType = property.Value as string;
                    break;
                case "PDM_SOURCE_ID":
                    extendedProps.SourceId = property.Value as string;
                    break;
                case "PDM_FOLDER_PATH":
                    extendedProps.FolderPath = property.Value as string;
                    break;
                case "PDM_SYNC_MAPPING_ID":
                    extendedProps.SyncMappingId = property.Value as string;
                    break;
            }
        }

        await _extendedPropertyService.SetFolderExtendedPropertiesAsync(projectId, folderUrn, extendedProps);
    }

    private async Task ApplyExtendedPropertiesAsync(
        string projectId,
        AccItem accItem,
        List<Property> extendedProperties)
    {
        // ApplyFilePropertiesAsync has already checked both ids; these checks throw
        // ArgumentException for any other caller.
        ArgumentException.ThrowIfNullOrEmpty(accItem.VersionId);
        ArgumentException.ThrowIfNullOrEmpty(accItem.Id);

        var extendedProps = new FileExtendedProperties();

        foreach (var property in extendedProperties)
        {
            switch (property.Key)
            {
                case "PDM_SOURCE_TYPE":
                    extendedProps.SourceType = property.Value as string;
                    break;
                case "PDM_SOURCE_ID":
                    extendedProps.SourceId = property.Value as string;
                    break;
                case "PDM_FOLDER_PATH":
                    extendedProps.FolderPath = property.Value as string;
                    break;
                case "PDM_SYNC_MAPPING_ID":
                    extendedProps.SyncMappingId = property.Value as string;
                    break;
                case "PDM_MASTER_ID":
                    extendedProps.FileMasterId = property.Value as string;
                    break;
                case "PDM_FILE_VERSION_ID":
                    extendedProps.FileVersionId = property.Value as string;
                    break;
                case "PDM_FILE_VERSION":
                    // Only a boxed int is accepted; a long or a string such as "3" leaves
                    // FileVersion null.
                    extendedProps.FileVersion = property.Value is int intValue ? intValue : null;
                    break;
            }
        }

        // The target version is always derived from the version itself, never from an incoming
        // PDM_TARGET_FILE_VERSION property. When it cannot be derived, it is omitted and a warning
        // is logged.
        var resolvedTargetFileVersion = ResolveAccTargetFileVersion(accItem);
        if (resolvedTargetFileVersion is null)
        {
            _logger.LogAppEvent(LogLevel.Warning,
                "Could not resolve ACC target file version for version URN {VersionUrn}; lineage pdm:target-file-version will be omitted",
                accItem.VersionId);
        }

        await _extendedPropertyService.SetFileExtendedPropertiesAsync(
            projectId,
            accItem.VersionId,
            accItem.Id,
            extendedProps,
            resolvedTargetFileVersion);
    }

    private static int? ResolveAccTargetFileVersion(AccItem accItem)
    {
        // A positive VersionNumber wins. A value of 0, a negative value or null falls through to
        // parsing the version URN, and if that fails too the result is null.
        if (accItem.VersionNumber is int versionNumber && versionNumber > 0)
        {
            return versionNumber;
        }

        if (AccUrnHelper.TryGetVersionNumberFromVersionUrn(accItem.VersionId, out var fromUrn))
        {
            return fromUrn;
        }

        return null;
    }

    /// <summary>
    /// The exception itself and one level of InnerException are checked, but only an inner
    /// HttpRequestException counts. A null argument gives false.
    /// </summary>
    private static bool IsForbiddenException(Exception exception)
    {
        if (exception is ServiceApiException { HttpResponseMessage.StatusCode: System.Net.HttpStatusCode.Forbidden })
        {
            return true;
        }

        if (exception is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Forbidden })
        {
            return true;
        }

        return exception?.InnerException is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Forbidden };
    }

    #endregion
}
