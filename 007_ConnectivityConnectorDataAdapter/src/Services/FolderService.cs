using Autodesk.Acc.Client;
using Autodesk.Acc.Client.Entities.Objects;
using Autodesk.Acc.Client.Entities.Requests;
using Autodesk.Acc.Client.Entities.Requests.Folders;
using Autodesk.Vault.Connector.Common.Extensions;

using Connectivity.Connector.DataAdapter.Acc.Utils;

using Microsoft.Extensions.Logging;

namespace Connectivity.Connector.DataAdapter.Acc.Services;

internal class FolderService
{
    private readonly IClient _client;
    private readonly ILogger _logger;
    private readonly string _hubId;

    /// <summary>
    /// The hub id is fixed per instance and is used both for listing top folders and in the logs.
    /// </summary>
    public FolderService(IClient client, ILogger logger, string hubId)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentException.ThrowIfNullOrEmpty(hubId);

        _client = client;
        _logger = logger;
        _hubId = hubId;
    }

    /// <summary>
    /// Get folder details by project ID and folder ID
    /// </summary>
    public async Task<FolderInfo> GetFolder(string projectId, string folderId)
    {
        return await _client.GetFolder(new GetFolderRequest
        {
            ProjectId = projectId,
            FolderId = folderId
        });
    }

    /// <summary>
    /// Checks whether a folder with the given URN exists in the project using the batch-get folders endpoint.
    /// </summary>
    public async Task<bool> FolderExistsAsync(string projectId, string folderUrn)
    {
        ArgumentException.ThrowIfNullOrEmpty(projectId);
        ArgumentException.ThrowIfNullOrEmpty(folderUrn);

        var response = await _client.BatchGetFoldersAsync(new BatchGetFoldersRequest
        {
            ProjectId = projectId,
            Urns = new List<string> { folderUrn }
        });

        // Existence is decided from both Results and Errors for this URN, so an error response
        // does not simply count as missing.
        return AccBatchGetExistenceHelper.Evaluate(folderUrn, response.Results, response.Errors, folder => folder.Urn);
    }

    /// <summary>
    /// Get all top folders in a project within a specific hub
    /// </summary>
    public async Task<List<FolderInfo>> GetProjectTopFolders(string projectId)
    {
        // Top folders need the hub id as well as the project id, which is why the hub is kept on
        // the service.
        return await _client.GetProjectTopFolders(new GetProjectTopFoldersRequest
        {
            HubId = _hubId,
            ProjectId = projectId
        });
    }

    /// <summary>
    ///  Create a new folder in ACC under the specified parent folder.
    /// </summary>
    /// <param name="projectId">ACC project id sans "b." prefix.</param>
    /// <param name="parentFolderId">ACC urn of the parent folder.</param>
    /// <param name="folderName">Name of the folder inside ACC.</param>
    /// <returns>The new folder.</returns>
    /// <exception cref="InvalidOperationException">The service returned no folder data.</exception>
    public async Task<FolderInfo> CreateFolder(string projectId, string parentFolderId, string folderName)
    {
        var folderInfo = await _client.CreateFolder(new CreateFolderRequest
        {
            ProjectId = projectId,
            ParentFolderId = parentFolderId,
            FolderName = folderName
        });

        // A null reply is turned into an exception, so callers never get a null folder back.
        if (folderInfo == null)
        {
            throw new InvalidOperationException($"CreateFolder returned no data for folder '{folderName}' under parent '{parentFolderId}'.");
        }

        _logger.LogAppEvent(LogLevel.Information, "Created folder '{FolderName}' under parent {ParentFolderId} in hub {HubId}, project {ProjectId} - FolderId: {FolderId}",
            folderName, parentFolderId, _hubId, projectId, folderInfo.Id);

        return folderInfo;
    }

    /// <summary>
    ///  Rename / relocate an ACC folder.  
    /// </summary>
    /// <param name="projectId">Project ID of the ACC folder to be patched.</param>
    /// <param name="folderId">ACC folder urn of the ACC folder to be patched.</param>
    /// <param name="newName">New name of the ACC folder.</param>
    /// <param name="newParentFolderId">New parent folder id. Set it if you want to move.</param>
    /// <param name="hidden">Set whether the folder is visible.</param>
    /// <exception cref="InvalidOperationException">The service returned no folder data.</exception>
    public async Task<FolderInfo> PatchFolder(string projectId, string folderId, string newName = null, string newParentFolderId = null, bool? hidden = null)
    {
        // Null arguments are passed through unchanged. Which fields the patch request actually
        // changes is decided by the client.
        var folderInfo = await _client.PatchFolder(new PatchFolderRequest
        {
            ProjectId = projectId,
            FolderId = folderId,
            Name = newName,
            NewParentFolderId = newParentFolderId,
            Hidden = hidden
        });

        if (folderInfo == null)
        {
            throw new InvalidOperationException($"PatchFolder returned no data for folder '{folderId}'.");
        }

        _logger.LogAppEvent(LogLevel.Information, "Patched folder {FolderId} - Name: {FolderName}",
            folderId, folderInfo.Name);

        return folderInfo;
    }

    /// <summary>
    /// Get the contents of a folder including subfolders and items
    /// </summary>
    public async Task<FolderContentsInfo> GetFolderContents(
        string projectId,
        string folderId,
        int? pageNumber = null,
        int? pageLimit = null,
        List<Autodesk.DataManagement.Model.FilterType> filterType = null)
    {
        // Passing null paging values leaves paging to the client's defaults. This call returns one
        // page only.
        var result = await _client.GetFolderContents(new GetFolderContentsRequest
        {
            ProjectId = projectId,
            FolderId = folderId,
            PageNumber = pageNumber,
            PageLimit = pageLimit,
            FilterType = filterType
        });

        if (result == null)
        {
            throw new InvalidOperationException($"GetFolderContents returned no data for folder '{folderId}' (pageNumber:{pageNumber?.ToString() ?? "null"}).");
        }

        return result;
    }

    /// <summary>
    /// Gets the contents of the folder, merging all pages until no further page is reported
    /// or an empty page is returned.
    /// </summary>
    /// <param name="projectId">ACC project id.</param>
    /// <param name="folderId">ACC folder urn.</param>
    /// <param name="pageLimit">Number of entries requested per page.</param>
    public async Task<FolderContentsInfo> GetAllFolderContents(string projectId, string folderId, int pageLimit = 200)
    {
        var result = new FolderContentsInfo();
        // Paging starts at page 0 and goes up by one per request.
        var pageNumber = 0;

        while (true)
        {
            var page = await _client.GetFolderContents(new GetFolderContentsRequest
            {
                ProjectId = projectId,
                FolderId = folderId,
                PageNumber = pageNumber,
                PageLimit = pageLimit
            });

            if (page == null)
            {
                throw new InvalidOperationException($"GetFolderContents returned no data for folder '{folderId}' (pageNumber:{pageNumber}).");
            }

            // Each page is appended in order. An item that shows up on two pages is kept twice.
            result.Items.AddRange(page.Items);
            result.Folders.AddRange(page.Folders);

            // Paging stops when the flag says there is no next page, or when a page comes back
            // empty. The empty check ends the loop even if the flag is wrongly left on. A null
            // page throws, and the pages merged so far are discarded.
            if (!page.HasNextPage || (page.Items.Count == 0 && page.Folders.Count == 0))
            {
                break;
            }

            pageNumber++;
        }

        return result;
    }
}
