/*
 * Wraps the ACC client's version calls for an item: paged and full listing, lookup by version urn
 * or tip, creation from a storage urn, creation after uploading content through StorageService,
 * and renaming. Each single-version call turns a null client response into
 * InvalidOperationException, so callers get either a non-null VersionInfo or an exception.
 * Creating and patching log the resulting version id.
 */
using Autodesk.Acc.Client;
using Autodesk.Acc.Client.Entities.Objects;
using Autodesk.Acc.Client.Entities.Requests;
using Autodesk.Vault.Connector.Common.Extensions;

using Microsoft.Extensions.Logging;

namespace Connectivity.Connector.DataAdapter.Acc.Services;

internal class VersionService
{
    private readonly IClient _client;
    private readonly ILogger _logger;
    private readonly StorageService _storageService;

    public VersionService(
        IClient client,
        ILogger logger,
        StorageService storageService)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(storageService);

        _client = client;
        _logger = logger;
        _storageService = storageService;
    }

    /// <summary>
    /// Paging values go straight into the request. Null page number or limit are sent as null, and
    /// the raw paged result comes back without a null check.
    /// </summary>
    public async Task<PagedResult<VersionInfo>> GetVersions(
        string projectId,
        string itemId,
        int? pageNumber = null,
        int? pageLimit = null)
    {
        return await _client.GetVersions(
            new GetVersionsRequest
            {
                ProjectId = projectId,
                ItemId = itemId,
                PageNumber = pageNumber,
                PageLimit = pageLimit
            });
    }

    /// <summary>
    /// Starts at page 0 with 200 versions per page by default. It stops when no next page is
    /// reported or a page comes back empty, so a HasNextPage that stays true cannot loop forever on
    /// empty pages. Example: 450 versions at limit 200 fill pages 0, 1 and 2 with 200, 200 and 50;
    /// if page 2 reports no next page, three calls return 450 versions.
    /// </summary>
    public async Task<List<VersionInfo>> GetAllVersions(
        string projectId,
        string itemId,
        int pageLimit = 200)
    {
        var allVersions = new List<VersionInfo>();
        var pageNumber = 0;

        while (true)
        {
            var result = await _client.GetVersions(
                new GetVersionsRequest
                {
                    ProjectId = projectId,
                    ItemId = itemId,
                    PageNumber = pageNumber,
                    PageLimit = pageLimit
                });

            allVersions.AddRange(result.Items);

            if (!result.HasNextPage || result.Items.Count == 0)
            {
                break;
            }

            pageNumber++;
        }

        return allVersions;
    }

    /// <summary>
    /// Gets a specific version by its urn (versionId).
    /// </summary>
    public async Task<VersionInfo> GetVersion(string projectId, string versionId)
    {
        // versionId is the version urn. A null response becomes an exception naming that urn.
        var version = await _client.GetVersion(new GetVersionRequest
        {
            ProjectId = projectId,
            VersionId = versionId
        });

        if (version == null)
        {
            throw new InvalidOperationException($"Version '{versionId}' not found or returned no data.");
        }

        return version;
    }

    /// <summary>
    /// Gets the latest (tip) version of an item.
    /// </summary>
    /// <param name="projectId">Project ID.</param>
    /// <param name="itemId">Item ID (guid).</param>
    /// <returns>Version information.</returns>
    public async Task<VersionInfo> GetItemTip(string projectId, string itemId)
    {
        // Same lookup as ItemService.GetItem uses for its tip, but a null tip throws here instead
        // of leaving fields empty.
        var version = await _client.GetItemTip(new GetItemTipRequest
        {
            ProjectId = projectId,
            ItemId = itemId
        });

        if (version == null)
        {
            throw new InvalidOperationException($"Item tip for item '{itemId}' not found or returned no data.");
        }

        return version;
    }

    /// <summary>
    /// Uploads nothing; storageUrn must come from an earlier storage call. versionName becomes the
    /// new version's name.
    /// </summary>
    public async Task<VersionInfo> CreateVersion(
        string projectId,
        string itemId,
        string versionName,
        string storageUrn)
    {
        var version = await _client.CreateVersion(new CreateVersionRequest
        {
            ProjectId = projectId,
            ItemId = itemId,
            VersionName = versionName,
            StorageUrn = storageUrn
        });

        if (version == null)
        {
            throw new InvalidOperationException($"CreateVersion returned no data for item '{itemId}', version '{versionName}'.");
        }

        _logger.LogAppEvent(LogLevel.Information, "Created version '{VersionName}' for item {ItemId} in project {ProjectId} - VersionId: {VersionId}", versionName, itemId, projectId, version.Id);

        return version;
    }

    /// <summary>
    /// Creates a new version for an existing item with file content.
    /// Creates storage and uploads the file first.
    /// </summary>
    public async Task<VersionInfo> CreateVersionWithFile(
        string projectId,
        string itemId,
        string folderId,
        string fileName,
        Stream fileContent)
    {
        // Step 1: Create storage location and upload file
        var storageInfo = await _storageService.CreateStorageAndUpload(
            projectId,
            folderId,
            fileName,
            fileContent);

        // Step 2: Create version with storage urn
        var version = await _client.CreateVersion(new CreateVersionRequest
        {
            ProjectId = projectId,
            ItemId = itemId,
            VersionName = fileName,
            StorageUrn = storageInfo.Id!  // storageInfo.Id is the urn from CreateStorage
        });

        // By this point the storage is created and the file uploaded. The file name doubles as the
        // version name, and folderId served only to place the storage.
        if (version == null)
        {
            throw new InvalidOperationException($"CreateVersion returned no data for item '{itemId}', file '{fileName}'.");
        }

        _logger.LogAppEvent(
            LogLevel.Information,
            "Created version with file '{FileName}' for item {ItemId} in project {ProjectId} - VersionId: {VersionId}, StorageUrn: {StorageUrn}",
            fileName, itemId, projectId, version.Id, storageInfo.Id);

        return version;
    }

    /// <summary>
    /// Only the version name is sent. The returned VersionInfo is the server's updated version, and
    /// a null response throws before the log line.
    /// </summary>
    public async Task<VersionInfo> PatchVersion(
        string projectId,
        string versionId,
        string name)
    {
        var version = await _client.PatchVersion(
            new PatchVersionRequest
            {
                ProjectId = projectId,
                VersionId = versionId,
                VersionName = name
            });

        if (version == null)
        {
            throw new InvalidOperationException($"PatchVersion returned no data for version '{versionId}'.");
        }

        _logger.LogAppEvent(LogLevel.Information, "Patched version {VersionId} in project {ProjectId} - Name: {VersionName}", versionId, projectId, name);

        return version;
    }
}
