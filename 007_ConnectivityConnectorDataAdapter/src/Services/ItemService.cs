/*
 * Wraps the ACC client with item-level operations. It can search a folder for items by display
 * name, read an item with its tip version and that version's custom attributes, and check whether
 * an item exists through a batch document lookup. It can also create items, either empty or backed
 * by uploaded content. For upload-backed creation, the injected StorageService first creates a
 * storage location and uploads the stream, and only then does the client create the item or
 * version that points at the returned storage urn. Successor versions go through a VersionService
 * built from the same client, logger and storage service, and afterwards the non-null custom
 * attribute values are copied onto the new version.
 */
using Autodesk.Acc.Client;
using Autodesk.Acc.Client.Entities.Requests;
using Connectivity.Connector.DataAdapter.Acc.Models;
using Connectivity.Connector.DataAdapter.Acc.Utils;
using Autodesk.Vault.Connector.Common.Extensions;
using Autodesk.Vault.Connector.Extensibility.Models;

using Microsoft.Extensions.Logging;

namespace Connectivity.Connector.DataAdapter.Acc.Services;

internal class ItemService
{
    private readonly IClient _client;
    private readonly ILogger _logger;
    private readonly StorageService _storageService;

    public ItemService(IClient client, ILogger logger, StorageService storageService)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(storageService);

        _client = client;
        _logger = logger;
        _storageService = storageService;
    }

    /// <summary>
    /// Returns a single page. The server filters on the display name field, and then
    /// MapSearchResultToAccItems keeps only versions whose name equals fileName, ignoring case. So
    /// a page can hold fewer items than the server sent, or none, even while HasNextPage is true. A
    /// null pageNumber is passed through unchanged.
    /// </summary>
    public async Task<PagedResult<AccItem>> FindItemsByName(
        string projectId,
        string folderId,
        string fileName,
        int? pageNumber = null)
    {
        var result = await _client.SearchFolderContents(
            new SearchFolderContentsRequest
            {
                ProjectId = projectId,
                FolderId = folderId,
                FilterFieldName = Constants.SearchFieldNames.DisplayName,
                FilterValue = [fileName],
                PageNumber = pageNumber
            });

        var items = MapSearchResultToAccItems(result, fileName);

        return new PagedResult<AccItem>
        {
            Items = items,
            HasNextPage = result.HasNextPage
        };
    }

    /// <summary>
    /// Walks pages from 0 upward and adds each page's matches, until the search reports no next
    /// page or returns a page with no versions. Example: if page 0 reports HasNextPage true and
    /// page 1 reports false, two requests are made and the matches from both pages are returned.
    /// </summary>
    public async Task<List<AccItem>> FindAllItemsByName(
        string projectId,
        string folderId,
        string fileName)
    {
        var allItems = new List<AccItem>();
        var pageNumber = 0;

        while (true)
        {
            var result = await _client.SearchFolderContents(
                new SearchFolderContentsRequest
                {
                    ProjectId = projectId,
                    FolderId = folderId,
                    FilterFieldName = Constants.SearchFieldNames.DisplayName,
                    FilterValue = [fileName],
                    PageNumber = pageNumber
                });

            var pageItems = MapSearchResultToAccItems(result, fileName);
            allItems.AddRange(pageItems);

            // The stop test looks at the raw Versions list, not at the filtered matches. A page
            // whose versions all failed the case-insensitive name check still lets the loop move
            // on to the next page.
            if (!result.HasNextPage || result.Versions.Count == 0)
            {
                break;
            }

            pageNumber++;
        }

        return allItems;
    }

    private static List<AccItem> MapSearchResultToAccItems(
        Autodesk.Acc.Client.Entities.Objects.FolderSearchResult searchResult,
        string fileName)
    {
        // Maps item id to item so each version can find its parent folder. Items without an id are
        // left out. ToDictionary throws ArgumentException if two items in the page share an id.
        var itemLookup = searchResult.Items
            .Where(i => i.Id != null)
            .ToDictionary(i => i.Id!, i => i);

        // Versions drive the output, giving one AccItem for each matching version. If two matching
        // versions in the page belong to the same item, that item appears twice.
        return searchResult.Versions
            .Where(v => string.Equals(v.VersionName, fileName, StringComparison.OrdinalIgnoreCase))
            .Select(v =>
            {
                // If the version's item is not in the lookup, itemInfo stays null and ParentId is
                // left null. A null ItemId makes TryGetValue throw ArgumentNullException.
                itemLookup.TryGetValue(v.ItemId!, out var itemInfo);
                return new AccItem
                {
                    Id = v.ItemId,
                    ItemName = v.VersionName,
                    ParentId = itemInfo?.ParentFolderId,
                    VersionName = v.VersionName,
                    VersionId = v.Id,
                    StorageUrn = v.StorageUrn,
                    WebUrl = v.WebUrl
                };
            })
            .ToList();
    }

    /// <summary>
    /// Makes up to three client calls: the item, its tip version, and the tip version's custom
    /// attributes. A null item throws. A null tip leaves VersionName, StorageUrn and CurrentVersion
    /// null, while VersionId still comes from the item's TipVersionId. VersionNumber is never set
    /// here.
    /// </summary>
    public async Task<AccItem> GetItem(string projectId, string itemId)
    {
        var itemInfo = await _client.GetItem(
            new GetItemRequest
            {
                ProjectId = projectId,
                ItemId = itemId
            });

        if (itemInfo == null)
        {
            throw new InvalidOperationException($"Item '{itemId}' not found or returned no data.");
        }

        // Fetch tip version for version-specific metadata (versionName, storageUrn)
        var tipVersion = await _client.GetItemTip(
            new GetItemTipRequest
            {
                ProjectId = projectId,
                ItemId = itemId
            });

        // The custom attribute lookup runs only when the tip has an id. Metadata takes the
        // attributes of the first batch entry, or null when the batch returns no entries.
        return new AccItem
        {
            Id = itemInfo.Id,
            ItemName = itemInfo.ItemName,
            ParentId = itemInfo.ParentFolderId,
            VersionId = itemInfo.TipVersionId,
            VersionName = tipVersion?.VersionName,
            StorageUrn = tipVersion?.StorageUrn,
            WebUrl = itemInfo.WebUrl,
            CurrentVersion = tipVersion?.Id is null ? null : new AccItemVersion
            {
                Id = tipVersion.Id,
                Metadata = (await _client.GetVersionsWithCustomAttributesAsync(new BatchGetCustomAttributesRequest
                {
                    ProjectId = projectId,
                    Urns = [tipVersion.Id]
                })).FirstOrDefault()?.CustomAttributes
            }
        };
    }

    /// <summary>
    /// Null or empty ids throw before any remote call. The batch response keeps found documents and
    /// errors in separate lists. Both lists, plus a selector that reads each document's Urn, go to
    /// AccBatchGetExistenceHelper.Evaluate, which decides the result for itemId.
    /// </summary>
    public async Task<bool> ItemExistsAsync(string projectId, string itemId)
    {
        ArgumentException.ThrowIfNullOrEmpty(projectId);
        ArgumentException.ThrowIfNullOrEmpty(itemId);

        // In ACC the itemId IS the document urn, so we use BatchGetDocumentsAsync
        // which natively returns Results + Errors in a separate batch-style response.
        var batchResult = await _client.BatchGetDocumentsAsync(
            new Autodesk.Acc.Client.Entities.Requests.Documents.BatchGetDocumentsRequest
            {
                ProjectId = projectId,
                Urns = [itemId]
            });

        return AccBatchGetExistenceHelper.Evaluate(
            itemId,
            batchResult.Results,
            batchResult.Errors,
            document => document.Urn);
    }

    /// <summary>
    /// The name comes from the first entity property keyed ItemName, converted with ToString. A
    /// missing or empty name throws before the client is called. No storage urn is sent, so the
    /// returned AccItem carries only id, name and parent.
    /// </summary>
    public async Task<AccItem> CreateItem(string projectId, string folderId, Entity entity)
    {
        var itemName = entity.Properties?
            .FirstOrDefault(p => p.Key == Constants.SystemPropertyKeys.ItemName)?.Value?.ToString();

        if (string.IsNullOrEmpty(itemName))
        {
            throw new ArgumentException($"Entity is missing required property '{Constants.SystemPropertyKeys.ItemName}' for item creation. EntityId: {entity.Id}");
        }

        var createRequest = new CreateItemRequest
        {
            ProjectId = projectId,
            ParentFolderId = folderId,
            ItemName = itemName
        };

        var item = await _client.CreateItem(createRequest);

        if (item == null)
        {
            throw new InvalidOperationException($"CreateItem returned no data for item '{itemName}'.");
        }

        _logger.LogAppEvent(
            LogLevel.Information,
            "Created item '{ItemName}' in project {ProjectId} - ItemId: {ItemId}, VersionId: {VersionId}",
            itemName, projectId, item.Id, item.TipVersionId);

        return new AccItem
        {
            Id = item.Id,
            ItemName = item.ItemName,
            ParentId = item.ParentFolderId
        };
    }

    /// <summary>
    /// The stream is uploaded first, then the item is created with the resulting storage urn. The
    /// returned AccItem takes its storage urn from the upload and its version data from the created
    /// item's tip.
    /// </summary>
    public async Task<AccItem> CreateItemWithFile(
        string projectId,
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

        // Step 2: Create Item with storage urn
        var createRequest = new CreateItemRequest
        {
            ProjectId = projectId,
            ParentFolderId = folderId,
            ItemName = fileName,
            StorageUrn = storageInfo.Id  // storageInfo.Id is the urn from CreateStorage
        };

        var item = await _client.CreateItem(createRequest);

        if (item == null)
        {
            throw new InvalidOperationException($"CreateItem returned no data for file '{fileName}'.");
        }

        _logger.LogAppEvent(
            LogLevel.Information,
            "Created item '{FileName}' in project {ProjectId} - ItemId: {ItemId}, VersionId: {VersionId}",
            fileName, projectId, item.Id, item.TipVersionId);

        // The version number is parsed from the tip version urn. When parsing fails, the result
        // falls back to 1.
        var hasVersionNumber = AccUrnHelper.TryGetVersionNumberFromVersionUrn(item.TipVersionId!, out var versionNumber);

        return new AccItem
        {
            Id = item.Id,
            ItemName = item.ItemName,
            ParentId = item.ParentFolderId,
            VersionName = fileName,
            VersionId = item.TipVersionId,
            VersionNumber = hasVersionNumber ? versionNumber : 1,
            StorageUrn = storageInfo.Id,  // storageInfo.Id is the urn
            WebUrl = item.WebUrl
        };
    }

    /// <summary>
    /// Uploads the content into the parent folder (a compound folder id) and makes it the next
    /// version of the item; the current version's custom attribute values are written to the new
    /// version when there are any.
    /// </summary>
    public async Task<AccItem> CreateSuccessorItemVersion(
        string projectId,
        string parentId,
        string fileName,
        Stream fileContent,
        string itemUrn,
        List<Autodesk.Acc.Client.Entities.Objects.CustomAttributeValue>? metadata)
    {
        // parentId is a compound folder id. Only its second part, the folder urn, is used, both as
        // the upload folder and as the ParentId of the result.
        var (_, folderUrn) = AccUrnHelper.ParseFolderId(parentId);

        // Steps 1 and 2: upload into the folder's storage and make it the item's next version
        var version = await new VersionService(_client, _logger, _storageService).CreateVersionWithFile(
            projectId,
            itemUrn,
            folderUrn,
            fileName,
            fileContent);

        // Step 3: Carry the current version's metadata over
        var carried = metadata?
            .Where(a => a.Value != null)
            .Select(a => new Autodesk.Acc.Client.Entities.Objects.CustomAttributeValue { Id = a.Id, Value = a.Value })
            .ToList();
        // Only attributes with a non-null value are copied, each as a new object holding just Id
        // and Value. When none remain, or metadata was null, no update call is made and
        // CustomAttributes stays null. Otherwise it holds what the batch update returned.
        var customAttributes = carried is { Count: > 0 }
            ? await _client.BatchUpdateVersionCustomAttributesAsync(new BatchUpdateCustomAttributesRequest
            {
                ProjectId = projectId,
                VersionId = version.Id!,
                Attributes = carried
            })
            : null;

        // Id is the itemUrn argument, not a value read back from the server. The version fields
        // come from the VersionInfo created above.
        return new AccItem
        {
            Id = itemUrn,
            ItemName = fileName,
            ParentId = folderUrn,
            VersionName = fileName,
            VersionId = version.Id,
            VersionNumber = version.VersionNumber,
            StorageUrn = version.StorageUrn,
            WebUrl = version.WebUrl,
            CustomAttributes = customAttributes
        };
    }
}
