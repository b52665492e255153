using System.Collections.Concurrent;
using Autodesk.Acc.Client.Entities;
using Autodesk.Acc.Client.Entities.CustomAttributes;
using Autodesk.Acc.Client.Entities.Objects;
using Autodesk.Acc.Client.Entities.Requests;
using Autodesk.Acc.Client.Utils;
using Autodesk.DataManagement;
using Autodesk.DataManagement.Model;
using Autodesk.Extensions;
using Autodesk.Http;
using Autodesk.Http.Fluent;
using Autodesk.Extensions.Json.Serialization;
using Autodesk.Oss;
using Autodesk.Oss.Model;
using Microsoft.Extensions.Logging;
using Polly.Bulkhead;
using SDKManager = Autodesk.SDKManager.SDKManager;
using AdskEnvironment = Autodesk.SDKManager.AdskEnvironment;
using ApsConfiguration = Autodesk.SDKManager.ApsConfiguration;
using SdkManagerBuilder = Autodesk.SDKManager.SdkManagerBuilder;

namespace Autodesk.Acc.Client;

/// <summary>
///     Client implementation for ACC APIs using Autodesk SDKs.
///     Thread-safe ACC API client wrapper around <see cref="DataManagementClient" /> and
///     <see cref="OssClient" />.
/// </summary>
internal class Client : IClient
{
    private readonly AsyncBulkheadPolicy _dmBulkhead;
    private readonly IFluentRestClient _restClient;
    private readonly ILogger<Client> _logger;
    private readonly IAuthenticationProvider _authenticationProvider;
    private readonly DataManagementClient _dataManagementClient;
    private readonly OssClient _ossClient;
    private readonly Newtonsoft.Json.JsonSerializerSettings _jsonSerializerSettings;
    private readonly AsyncBulkheadPolicy _ossBulkhead;
    /// <summary>
    /// Both gates hand this one map to the runner. Keys are compared ordinally, so "DataManagement"
    /// and "Oss" never collide.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _sdkQueueFullLogLastTickMs =
        new(StringComparer.Ordinal);

    /// <summary>
    ///     Initializes a new instance of the <see cref="Client" /> class.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="restClient">An instance of the REST client for making HTTP requests.</param>
    /// <param name="authenticationProvider">The authentication provider.</param>
    /// <param name="serializationSettingsProvider">The settings provider for JSON serialization.</param>
    /// <param name="environment">ACC/Platform environment targeted by SDK-backed operations.</param>
    /// <param name="dataManagementBulkhead">Optional bulkhead for Data Management SDK calls. If null, requests are not gated.</param>
    /// <param name="ossBulkhead">Optional bulkhead for OSS (object storage) SDK calls (uploads, downloads, storage). If null, requests are not gated.</param>
    public Client(
        ILogger<Client> logger,
        IFluentRestClient restClient,
        IAuthenticationProvider authenticationProvider,
        IJsonSerializationSettingsProvider serializationSettingsProvider,
        AdskEnvironment environment = AdskEnvironment.Prd,
        AsyncBulkheadPolicy? dataManagementBulkhead = null,
        AsyncBulkheadPolicy? ossBulkhead = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(restClient);
        ArgumentNullException.ThrowIfNull(authenticationProvider);
        ArgumentNullException.ThrowIfNull(serializationSettingsProvider);

        _logger = logger;
        _restClient = restClient;
        _authenticationProvider = authenticationProvider;
        _jsonSerializerSettings = serializationSettingsProvider.CreateSerializerSettings();
        // The settings object comes from the provider and is changed in place here. It is used
        // both to write request bodies and to read response bodies, so the URN converter applies
        // in both directions.
        _jsonSerializerSettings.Converters.Add(new Autodesk.Extensions.Json.Converters.JsonUrnConverter());
        // With this setting, null properties are left out of serialized payloads. For example, a
        // custom attribute definition with ArrayValues == null is sent without an arrayValues key
        // at all.
        _jsonSerializerSettings.NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore;
        _dmBulkhead = dataManagementBulkhead;
        _ossBulkhead = ossBulkhead;

        // Configure SDK:
        //   1. Create an ApsConfiguration with the target environment.
        //   2. Build an SdkManager from it via SdkManagerBuilder.
        //   3. Construct each client with the SdkManager and the pre-built IAuthenticationProvider.
        var apsConfig = new ApsConfiguration(environment);
        // The SDK manager is built once per Client. Both SDK clients share it and the same
        // authentication provider, so DM and OSS calls target the same environment.
        var sdkManager = SdkManagerBuilder.Create()
            .Add(apsConfig)
            .Build();

        _dataManagementClient = new DataManagementClient(sdkManager, _authenticationProvider);
        _ossClient = new OssClient(sdkManager, _authenticationProvider);
    }

    /// <summary>
    ///     Dispose of any resources created by the Client.
    /// </summary>
    public void Dispose()
    {
        _restClient.Dispose();
    }

    // --- Bulkhead helpers ---

    private Task<T> RunDmAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken cancellationToken)
    {
        // The DM and OSS gates are separate policies, so a full OSS queue does not block Data
        // Management calls. The gate name and message are the only things that tell the two apart
        // in logs.
        return AccSdkConcurrencyGateRunner.ExecuteAsync(
            _dmBulkhead,
            "DataManagement",
            "Forma Data Management SDK request queue is full.",
            action,
            cancellationToken,
            _logger,
            _sdkQueueFullLogLastTickMs);
    }

    private Task<T> RunOssAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken cancellationToken)
    {
        return AccSdkConcurrencyGateRunner.ExecuteAsync(
            _ossBulkhead,
            "Oss",
            "Forma OSS SDK request queue is full.",
            action,
            cancellationToken,
            _logger,
            _sdkQueueFullLogLastTickMs);
    }

    /// <summary>
    ///     Creates a <see cref="JsonApiVersion" /> with the default value for initial SDK payloads.
    /// </summary>
    /// <returns>A <see cref="JsonApiVersion" /> instance.</returns>
    private static JsonApiVersion CreateJsonApiVersion()
    {
        // Every SDK payload built in this class uses this JSON:API version. Change it here and all
        // create and patch payloads change together.
        return new JsonApiVersion { VarVersion = JsonApiVersionValue.Value10 };
    }

    // --- Hub Operations ---

    /// <summary>
    ///     Retrieves all hubs accessible to the authenticated user using the DataManagementClient SDK.
    /// </summary>
    /// <param name="request">The request object containing parameters for retrieving hub information.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A list of HubInfo objects representing available hubs.</returns>
    public async Task<List<HubInfo>> GetHubs(
        GetHubsRequest request,
        CancellationToken cancellationToken = default)
    {
        // This throws before the gate is entered, so a request that is already cancelled never
        // takes or queues for a bulkhead slot.
        cancellationToken.ThrowIfCancellationRequested();

        // The SDK call takes no token, so WaitAsync(ct) is what makes it cancellable. Cancelling
        // only stops the wait: the HTTP request already sent is not aborted.
        var result = await RunDmAsync(ct => _dataManagementClient.GetHubsAsync(
                null, null, null, null, null, true).WaitAsync(ct), cancellationToken);

        return HubInfo.FromList(result);
    }

    /// <summary>
    ///     Retrieves information about a specific hub using the DataManagementClient SDK.
    /// </summary>
    /// <param name="request">The request object containing parameters for retrieving hub information.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A HubInfo object containing hub details.</returns>
    public async Task<HubInfo?> GetHub(
        GetHubRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var result = await RunDmAsync(ct => _dataManagementClient.GetHubAsync(
                request.HubId, null, null, true).WaitAsync(ct), cancellationToken);

        return HubInfo.From(result);
    }

    // --- Project Operations ---

    /// <summary>
    ///     Retrieves all projects within a specific hub using the DataManagementClient SDK.
    /// </summary>
    /// <param name="request">The request object containing parameters for retrieving project information.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A list of ProjectInfo objects representing projects in the hub.</returns>
    public async Task<List<ProjectInfo>> GetProjects(
        GetProjectsRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var projects = new List<ProjectInfo>();
        for (var pageNumber = 0; ; pageNumber++)
        {
            var result = await RunDmAsync(ct => _dataManagementClient.GetHubProjectsAsync(
                    request.HubId, null, null, null, pageNumber, 200, null, true).WaitAsync(ct), cancellationToken);

            projects.AddRange(ProjectInfo.FromList(result));
            if (result?.Links?.Next == null)
                return projects;
        }
    }

    /// <summary>
    ///     Retrieves information about a specific project using the DataManagementClient SDK.
    /// </summary>
    /// <param name="request">The request object containing parameters for retrieving project information.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A ProjectInfo object containing project details.</returns>
    public async Task<ProjectInfo?> GetProject(
        GetProjectRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var result = await RunDmAsync(ct => _dataManagementClient.GetProjectAsync(
                request.HubId, request.ProjectId, null, null, true).WaitAsync(ct), cancellationToken);

        return ProjectInfo.From(result);
    }

    // --- Folder Operations ---

    /// <summary>
    ///     Retrieves the top-level folders within a project using the DataManagementClient SDK.
    /// </summary>
    /// <param name="request">The request object containing parameters for retrieving top folders.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A list of FolderInfo objects representing top-level folders.</returns>
    public async Task<List<FolderInfo>> GetProjectTopFolders(
        GetProjectTopFoldersRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var result = await RunDmAsync(ct => _dataManagementClient.GetProjectTopFoldersAsync(
                request.HubId, request.ProjectId, null, false, false, null, true).WaitAsync(ct), cancellationToken);

        return FolderInfo.FromTopFolders(result);
    }

    /// <summary>
    ///     Retrieves information about a specific folder using the DataManagementClient SDK.
    /// </summary>
    /// <param name="request">The request object containing parameters for retrieving folder information.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A FolderInfo object containing folder details.</returns>
    public async Task<FolderInfo?> GetFolder(
        GetFolderRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var result = await RunDmAsync(ct => _dataManagementClient.GetFolderAsync(
                request.ProjectId, request.FolderId, default, null, null, true).WaitAsync(ct), cancellationToken);

        return FolderInfo.From(result);
    }

    /// <summary>
    ///     Retrieves the parent folder of a specific folder using the DataManagementClient SDK.
    /// </summary>
    /// <param name="request">The request object containing parameters for retrieving parent folder.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A FolderInfo object containing parent folder details.</returns>
    public async Task<FolderInfo?> GetFolderParent(
        GetFolderParentRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var result = await RunDmAsync(ct => _dataManagementClient.GetFolderParentAsync(
                request.ProjectId, request.FolderId, null, null, true).WaitAsync(ct), cancellationToken);

        return FolderInfo.From(result);
    }

    // --- Folder Write Operations ---

    /// <summary>
    ///     Creates a new folder inside a parent folder using the DataManagementClient SDK.
    /// </summary>
    /// <param name="request">The request object containing parameters for folder creation.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A FolderInfo object containing the created folder's details.</returns>
    public async Task<FolderInfo?> CreateFolder(
        CreateFolderRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Construct the folder creation payload using proper SDK types
        var folderPayload = new FolderPayload
        {
            Jsonapi = CreateJsonApiVersion(),
            Data = new FolderPayloadData
            {
                Type = TypeFolder.Folders,
                Attributes = new FolderPayloadDataAttributes
                {
                    Name = request.FolderName,
                    Extension = new FolderPayloadDataAttributesExtension
                    {
                        Type = Constants.ExtensionTypes.Folder,
                        VarVersion = Constants.ExtensionVersion
                    }
                },
                Relationships = new FolderPayloadDataRelationships
                {
                    Parent = new FolderPayloadDataRelationshipsParent
                    {
                        Data = new FolderPayloadDataRelationshipsParentData
                        {
                            Type = TypeFolder.Folders,
                            Id = request.ParentFolderId
                        }
                    }
                }
            }
        };

        var result = await RunDmAsync(ct => _dataManagementClient.CreateFolderAsync(
                request.ProjectId, folderPayload, null, null, true).WaitAsync(ct), cancellationToken);

        var folderInfo = FolderInfo.From(result);
        if (folderInfo != null)
        {
            // The created folder's parent is filled from the request only when the response
            // mapping left it null. A value the service returned is kept.
            folderInfo.ParentFolderId ??= request.ParentFolderId;
        }
        return folderInfo;
    }

    // --- Document Discovery Operations ---

    /// <summary>
    ///     Searches for documents using the Data Management API search endpoint.
    /// </summary>
    /// <param name="request">The request object containing search parameters.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A FolderSearchResult containing the documents found.</returns>
    public async Task<FolderSearchResult?> SearchFolderContents(
        SearchFolderContentsRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var result = await RunDmAsync(ct => _dataManagementClient.GetFolderSearchAsync(
                request.ProjectId,
                request.FolderId,
                request.FilterFieldName,
                request.FilterValue,
                request.PageNumber ?? 0,
                null, // pageCursor
                true).WaitAsync(ct), cancellationToken);

        return FolderSearchResult.FromSearch(result);
    }

    /// <summary>
    ///     Retrieves the contents of a specific folder using the Data Management API.
    /// </summary>
    /// <param name="request">The request object containing parameters for retrieving folder contents.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A FolderContentsInfo object containing the folder contents.</returns>
    public async Task<FolderContentsInfo?> GetFolderContents(
        GetFolderContentsRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var result = await RunDmAsync(ct => _dataManagementClient.GetFolderContentsAsync(
                request.ProjectId,
                request.FolderId,
                null, // fields
                request.FilterType,
                request.FilterId,
                request.FilterExtensionType,
                request.FilterLastModifiedTimeRollup,
                request.PageNumber ?? 0,
                request.PageLimit ?? 200,
                request.IncludeHidden ?? false,
                pageCursor: null,
                print: true).WaitAsync(ct), cancellationToken);

        return FolderContentsInfo.From(result);
    }

    /// <summary>
    ///     Updates an existing folder in a project and optionally moves it to a different parent folder.
    /// </summary>
    /// <param name="request">The request object containing parameters for updating a folder.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A FolderInfo object containing the updated folder details.</returns>
    public async Task<FolderInfo?> PatchFolder(
        PatchFolderRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Construct payload using SDK types
        var payload = new ModifyFolderPayload
        {
            Jsonapi = CreateJsonApiVersion(),
            Data = new ModifyFolderPayloadData
            {
                Type = TypeFolder.Folders,
                Id = request.FolderId,
                Attributes = new ModifyFolderPayloadDataAttributes
                {
                    Name = request.Name,
                    Hidden = request.Hidden
                }
            }
        };

        // Add parent relationship if moving to a different folder
        if (!string.IsNullOrEmpty(request.NewParentFolderId))
        {
            payload.Data.Relationships = new ModifyFolderPayloadDataRelationships
            {
                Parent = new ModifyFolderPayloadDataRelationshipsParent
                {
                    Data = new ModifyFolderPayloadDataRelationshipsParentData
                    {
                        Type = TypeFolder.Folders,
                        Id = request.NewParentFolderId
                    }
                }
            };
        }

        // Call SDK
        var result = await RunDmAsync(ct => _dataManagementClient.PatchFolderAsync(
                request.ProjectId, request.FolderId, payload, null, null, true).WaitAsync(ct), cancellationToken);

        return FolderInfo.From(result);
    }

    // --- Item Operations ---

    /// <summary>
    ///     Retrieves information about a specific item (file) using the DataManagementClient SDK.
    /// </summary>
    /// <param name="request">The request object containing parameters for retrieving item information.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>An ItemInfo object containing item details.</returns>
    public async Task<ItemInfo?> GetItem(
        GetItemRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var result = await RunDmAsync(ct => _dataManagementClient.GetItemAsync(
                request.ProjectId, request.ItemId, null, false, null, true).WaitAsync(ct), cancellationToken);

        return ItemInfo.From(result);
    }

    /// <summary>
    ///     Registers an item (file) in a folder of a project using the DataManagementClient SDK.
    ///     If a storage URN is provided, the item is also associated with that storage in the initial version.
    /// </summary>
    /// <param name="request">The request object containing parameters for item creation.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>An ItemInfo object containing the created item's details.</returns>
    public async Task<ItemInfo?> CreateItem(
        CreateItemRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Construct the item creation payload using proper SDK types
        var itemPayload = new ItemPayload
        {
            Jsonapi = CreateJsonApiVersion(),
            Data = new ItemPayloadData
            {
                Type = TypeItem.Items,
                Attributes = new ItemPayloadDataAttributes
                {
                    DisplayName = request.ItemName,
                    Extension = new ItemPayloadDataAttributesExtension
                    {
                        Type = Constants.ExtensionTypes.FileItem,
                        VarVersion = Constants.ExtensionVersion
                    }
                },
                Relationships = new ItemPayloadDataRelationships
                {
                    Tip = new ItemPayloadDataRelationshipsTip
                    {
                        Data = new ItemPayloadDataRelationshipsTipData
                        {
                            Type = TypeVersion.Versions,
                            Id = Constants.FirstVersionReferenceId
                        }
                    },
                    Parent = new ItemPayloadDataRelationshipsParent
                    {
                        Data = new ItemPayloadDataRelationshipsParentData
                        {
                            Type = TypeFolder.Folders,
                            Id = request.ParentFolderId
                        }
                    }
                }
            }
        };

        // Add included version with storage if provided
        if (!string.IsNullOrEmpty(request.StorageUrn))
        {
            itemPayload.Included = new List<ItemPayloadIncluded>
            {
                new ItemPayloadIncluded
                {
                    // This id must equal the tip id above. Changing one without the other
                    // breaks the link between item and initial version.
                    Type = TypeVersion.Versions,
                    Id = Constants.FirstVersionReferenceId,
                    Attributes = new ItemPayloadIncludedAttributes
                    {
                        Name = request.ItemName,
                        Extension = new ItemPayloadIncludedAttributesExtension
                        {
                            Type = Constants.ExtensionTypes.FileVersion,
                            VarVersion = Constants.ExtensionVersion
                        }
                    },
                    Relationships = new ItemPayloadIncludedRelationships
                    {
                        Storage = new ItemPayloadIncludedRelationshipsStorage
                        {
                            Data = new ItemPayloadIncludedRelationshipsStorageData
                            {
                                Type = TypeObject.Objects,
                                Id = request.StorageUrn
                            }
                        }
                    }
                }
            };
        }

        var result = await RunDmAsync(ct => _dataManagementClient.CreateItemAsync(
                request.ProjectId, itemPayload, null, null, null, true).WaitAsync(ct), cancellationToken);

        return ItemInfo.FromCreated(result);
    }

    /// <summary>
    ///     Updates an item's metadata (display name) using the DataManagementClient SDK.
    ///     For storage changes, a new version must be created instead.
    /// </summary>
    /// <param name="request">The request object containing parameters for updating an item.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>An ItemInfo object containing the updated item's details.</returns>
    public async Task<ItemInfo?> PatchItem(
        PatchItemRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Construct the item update payload using proper SDK types
        var payload = new ModifyItemPayload
        {
            Jsonapi = CreateJsonApiVersion(),
            Data = new ModifyItemPayloadData
            {
                Type = TypeItem.Items,
                Id = request.ItemId,
                Attributes = new ModifyItemPayloadDataAttributes
                {
                    DisplayName = request.ItemName
                }
            }
        };

        var result = await RunDmAsync(ct => _dataManagementClient.PatchItemAsync(
                request.ProjectId, request.ItemId, payload, null, null, true).WaitAsync(ct), cancellationToken);

        return ItemInfo.From(result);
    }

    // --- Version Operations ---

    /// <summary>
    ///     Retrieves the latest (tip) version of an item using the DataManagementClient SDK.
    /// </summary>
    /// <param name="request">The request object containing parameters for retrieving the item tip version.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A VersionInfo object containing the latest version details.</returns>
    public async Task<VersionInfo?> GetItemTip(
        GetItemTipRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var result = await RunDmAsync(ct => _dataManagementClient.GetItemTipAsync(
                request.ProjectId, request.ItemId, null, null, true).WaitAsync(ct), cancellationToken);

        return VersionInfo.FromItemTip(result);
    }

    /// <summary>
    ///     Retrieves the parent folder of an item using the DataManagementClient SDK.
    /// </summary>
    /// <param name="request">The request object containing parameters for retrieving item parent folder.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A FolderInfo object containing the parent folder details.</returns>
    public async Task<FolderInfo?> GetItemParentFolder(
        GetItemParentFolderRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var result = await RunDmAsync(ct => _dataManagementClient.GetItemParentFolderAsync(
                request.ProjectId, request.ItemId, null, null, true).WaitAsync(ct), cancellationToken);

        return FolderInfo.From(result);
    }

    /// <summary>
    ///     Retrieves all versions of an item using the DataManagementClient SDK.
    /// </summary>
    public async Task<PagedResult<VersionInfo>> GetVersions(
        GetVersionsRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var result = await RunDmAsync(ct => _dataManagementClient.GetItemVersionsAsync(
                request.ProjectId,
                request.ItemId,
                null,
                null,
                null,
                null,
                request.PageNumber ?? 0,
                request.PageLimit ?? 200,
                null, // pageCursor
                true // print
            ).WaitAsync(ct), cancellationToken);

        return PagedResult.FromVersions(result);
    }

    /// <summary>
    ///     Retrieves a specific version of an item using the DataManagementClient SDK.
    /// </summary>
    /// <param name="request">The request object containing parameters for retrieving version information.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A VersionInfo object containing version details.</returns>
    public async Task<VersionInfo?> GetVersion(
        GetVersionRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var result = await RunDmAsync(ct => _dataManagementClient.GetVersionAsync(
                request.ProjectId, request.VersionId, null, null, true).WaitAsync(ct), cancellationToken);

        return VersionInfo.From(result);
    }

    /// <summary>
    ///     Creates a new version for an existing item using the DataManagementClient SDK.
    /// </summary>
    /// <param name="request">The request object containing parameters for creating a new version.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A VersionInfo object containing the created version's details.</returns>
    public async Task<VersionInfo?> CreateVersion(
        CreateVersionRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Construct the version creation payload using proper SDK types
        var versionPayload = new VersionPayload
        {
            Jsonapi = CreateJsonApiVersion(),
            Data = new VersionPayloadData
            {
                Type = TypeVersion.Versions,
                Attributes = new VersionPayloadDataAttributes
                {
                    Name = request.VersionName,
                    Extension = new VersionPayloadDataAttributesExtension
                    {
                        Type = Constants.ExtensionTypes.FileVersion,
                        VarVersion = Constants.ExtensionVersion
                    }
                },
                Relationships = new VersionPayloadDataRelationships
                {
                    Item = new VersionPayloadDataRelationshipsItem
                    {
                        Data = new VersionPayloadDataRelationshipsItemData
                        {
                            Type = TypeItem.Items,
                            Id = request.ItemId
                        }
                    },
                    Storage = new VersionPayloadDataRelationshipsStorage
                    {
                        Data = new VersionPayloadDataRelationshipsStorageData
                        {
                            Type = TypeObject.Objects,
                            Id = request.StorageUrn
                        }
                    }
                }
            }
        };

        var result = await RunDmAsync(ct => _dataManagementClient.CreateVersionAsync(
                request.ProjectId, versionPayload, null, null, null, true).WaitAsync(ct), cancellationToken);

        var versionInfo = VersionInfo.FromCreated(result);
        if (versionInfo != null)
        {
            // The item id and storage URN are overwritten with the request values rather than
            // taken from the response mapping.
            versionInfo.ItemId = request.ItemId;
            versionInfo.StorageUrn = request.StorageUrn;
        }
        return versionInfo;
    }

    /// <summary>
    ///     Updates version metadata using the DataManagementClient SDK.
    /// </summary>
    /// <param name="request">The request object containing parameters for updating a version.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A VersionInfo object containing the updated version details.</returns>
    public async Task<VersionInfo?> PatchVersion(
        PatchVersionRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Construct the version update payload using proper SDK types
        var payload = new ModifyVersionPayload
        {
            Jsonapi = CreateJsonApiVersion(),
            Data = new ModifyVersionPayloadData
            {
                Type = TypeVersion.Versions,
                Id = request.VersionId,
                Attributes = new ModifyVersionPayloadDataAttributes
                {
                    Name = request.VersionName
                }
            }
        };

        var result = await RunDmAsync(ct => _dataManagementClient.PatchVersionAsync(
                request.ProjectId, request.VersionId, payload, null, true).WaitAsync(ct), cancellationToken);

        return VersionInfo.From(result);
    }

    // --- Storage Operations ---

    /// <summary>
    ///     Creates a storage location for uploading new version content using the DataManagementClient SDK.
    /// </summary>
    /// <param name="request">The request object containing parameters for storage creation.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A StorageInfo object containing the created storage details.</returns>
    public async Task<StorageInfo?> CreateStorage(
        CreateStorageRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Construct the storage creation payload using proper SDK types
        var storagePayload = new StoragePayload
        {
            Jsonapi = CreateJsonApiVersion(),
            Data = new StoragePayloadData
            {
                Type = TypeObject.Objects,
                Attributes = new StoragePayloadDataAttributes
                {
                    Name = request.FileName
                },
                Relationships = new StoragePayloadDataRelationships
                {
                    Target = new StoragePayloadDataRelationshipsTarget
                    {
                        Data = new StoragePayloadDataRelationshipsTargetData
                        {
                            Type = TypeFolderItemsForStorage.Folders,
                            Id = request.FolderId
                        }
                    }
                }
            }
        };

        var result = await RunDmAsync(ct => _dataManagementClient.CreateStorageAsync(
                request.ProjectId, storagePayload, null, null, true).WaitAsync(ct), cancellationToken);

        return StorageInfo.From(result);
    }

    // --- Content Operations ---

    /// <summary>
    ///     Uploads object content to OSS storage.
    /// </summary>
    /// <param name="request">The request object containing parameters for object upload.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    public async Task UploadObject(
        UploadObjectRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Parse the storage URN to extract bucket and object keys
        var storageInfo = StorageInfo.FromUrn(request.StorageUrn);

        // The URN is checked before anything is read from the source stream, so an invalid URN
        // leaves the caller's stream untouched.
        if (string.IsNullOrEmpty(storageInfo.BucketKey) || string.IsNullOrEmpty(storageInfo.ObjectKey))
        {
            throw new InvalidOperationException(
                $"Invalid storage URN format: {request.StorageUrn}. Expected format: urn:adsk.objects:os.object:{{bucketKey}}/{{objectKey}}");
        }

        // Buffer the source into memory so its length is known before uploading
        var bufferedStream = new MemoryStream();
        // The whole source is held in memory, so peak memory grows with file size. A 200 MB upload
        // needs a 200 MB buffer.
        Task<ObjectDetails>? upload = null;
        try
        {
            // Copying happens outside the OSS gate, so slow reads of the source do not hold a
            // bulkhead slot.
            await request.SourceToUpload.CopyToAsync(bufferedStream, cancellationToken);
            var streamLength = bufferedStream.Length;
            // Rewinding is required: after CopyToAsync the position is at the end, and without
            // this the upload would read zero bytes.
            bufferedStream.Position = 0;

            var result = await RunOssAsync(ct => (upload = _ossClient.UploadObjectAsync(
                storageInfo.BucketKey,
                storageInfo.ObjectKey,
                bufferedStream,
                default,
                ossPublicAuth: "",
                progress: null)).WaitAsync(ct), cancellationToken);

            _logger.LogInformation("Uploaded object to OSS - ObjectId: {ObjectId}, Size: {Size} bytes",
                result.ObjectId, streamLength);
        }
        finally
        {
            // The buffer is disposed whether the upload succeeds, fails or is cancelled; an upload
            // still running after a cancel keeps it until that upload ends.
            if (upload == null || upload.IsCompleted)
                bufferedStream.Dispose();
            else
                _ = upload.ContinueWith(_ => bufferedStream.Dispose(), TaskScheduler.Default);
        }
    }

    /// <summary>
    ///     Gets a signed download URL for object content using the OssClient SDK.
    /// </summary>
    /// <param name="request">The request object containing parameters to get the signed download URL.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A signed URL string for downloading the object.</returns>
    public async Task<string?> GetSignedDownloadUrl(
        GetSignedDownloadUrlRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Parse the storage URN to extract bucket and object keys
        var storageInfo = StorageInfo.FromUrn(request.StorageUrn);

        // This is the same URN check as in UploadObject. A missing bucket or object key throws
        // instead of calling OSS.
        if (string.IsNullOrEmpty(storageInfo.BucketKey) || string.IsNullOrEmpty(storageInfo.ObjectKey))
        {
            throw new InvalidOperationException(
                $"Invalid storage URN format: {request.StorageUrn}. Expected format: urn:adsk.objects:os.object:{{bucketKey}}/{{objectKey}}");
        }

        var result = await RunOssAsync(ct => _ossClient.SignedS3DownloadAsync(
                storageInfo.BucketKey,
                storageInfo.ObjectKey).WaitAsync(ct), cancellationToken);

        // Only Complete and Fallback produce a URL. Any other status is logged and returns null
        // rather than throwing, so callers must handle null.
        if (result.Status != DownloadStatus.Complete && result.Status != DownloadStatus.Fallback)
        {
            _logger.LogWarning("Object not ready for download - StorageUrn: {StorageUrn}, Status: {Status}",
                request.StorageUrn, result.Status);
            return null;
        }

        return result.Url;
    }

    /// <summary>
    ///     Retrieves custom attribute definitions for a folder using the BIM360 Docs API.
    /// </summary>
    /// <param name="request">The request object containing parameters for retrieving custom attribute definitions.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A <see cref="GetCustomAttributeDefinitionsResponse" /> containing the list of custom attribute definitions.</returns>
    public async Task<GetCustomAttributeDefinitionsResponse> GetCustomAttributeDefinitionsAsync(
        GetCustomAttributeDefinitionsRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Escaping keeps the folder id as one path segment: characters such as ':' and '/' become
        // %3A and %2F. For example, "urn:a/b" is sent as "urn%3Aa%2Fb".
        var encodedFolderId = Uri.EscapeDataString(request.FolderId);

        var response = await _restClient
            .BuildRequest(_logger,
                RequestName.GetCustomAttributeDefinitions,
                unitOfWork: $"Getting custom attribute definitions for folder {request.FolderId}")
            .GET
            .AddPathFragment(Constants.PathSegments.Bim360DocsV1)
            .AddPathFragment($"projects/{request.ProjectId}")
            .AddPathFragment($"folders/{encodedFolderId}")
            .AddPathFragment(Constants.CustomAttributeDefinitions)
            .QueryItem(Constants.QueryParameterNames.Limit, request.Limit ?? 200)
            .QueryItem(Constants.QueryParameterNames.Offset, request.Offset ?? 0)
            .SendingNoBody
            .WithDefaultAccOptions(request)
            .WithExceptionOnFailure(new AccExceptionMarshaller())
            .SendAsync(new GenericJsonResponseMarshaller<GetCustomAttributeDefinitionsResponse>(_jsonSerializerSettings),
                cancellationToken)
            .ConfigureAwait(false);
        // An empty response body yields an empty response object, so callers never receive null
        // here.
        return response.Body ?? new GetCustomAttributeDefinitionsResponse();
    }

    /// <summary>
    ///     Creates a new custom attribute definition for a folder using the BIM360 Docs API.
    /// </summary>
    /// <param name="request">The request object containing parameters for creating a custom attribute definition.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A <see cref="CustomAttributeDefinition" /> representing the created definition.</returns>
    public async Task<CustomAttributeDefinition> CreateCustomAttributeDefinitionAsync(
        CreateCustomAttributeDefinitionRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var encodedFolderId = Uri.EscapeDataString(request.FolderId);

        var requestData = new
        {
            name = request.Name,
            type = request.Type,
            arrayValues = request.ArrayValues
        };
        var content = Newtonsoft.Json.JsonConvert.SerializeObject(requestData, _jsonSerializerSettings);

        var response = await _restClient
            .BuildRequest(_logger,
                RequestName.CreateCustomAttributeDefinition,
                unitOfWork: $"Creating custom attribute definition '{request.Name}' for folder {request.FolderId}")
            .POST
            .AddPathFragment(Constants.PathSegments.Bim360DocsV1)
            .AddPathFragment($"projects/{request.ProjectId}")
            .AddPathFragment($"folders/{encodedFolderId}")
            .AddPathFragment(Constants.CustomAttributeDefinitions)
            .SendingJsonPayload(content)
            .WithDefaultAccOptions(request)
            .WithExceptionOnFailure(new AccExceptionMarshaller())
            .SendAsync(new GenericJsonResponseMarshaller<CustomAttributeDefinition>(_jsonSerializerSettings),
                cancellationToken)
            .ConfigureAwait(false);
        return response.Body;
    }

    /// <summary>
    ///     Retrieves versions with their custom attributes using the BIM360 Docs API.
    /// </summary>
    /// <param name="request">The request object containing parameters for batch getting versions with custom attributes.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>A list of <see cref="VersionWithCustomAttributesBatchGetResult" /> containing the requested versions.</returns>
    public async Task<List<VersionWithCustomAttributesBatchGetResult>> GetVersionsWithCustomAttributesAsync(
        BatchGetCustomAttributesRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var requestData = new { urns = request.Urns };
        var content = Newtonsoft.Json.JsonConvert.SerializeObject(requestData, _jsonSerializerSettings);

        var response = await _restClient
            .BuildRequest(_logger,
                RequestName.BatchGetVersions,
                unitOfWork:
                $"Batch getting {request.Urns.Count} versions for project {request.ProjectId}")
            .POST
            .AddPathFragment(Constants.PathSegments.Bim360DocsV1)
            .AddPathFragment($"projects/{request.ProjectId}")
            .AddPathFragment(Constants.PathSegments.VersionsBatchGet)
            .SendingJsonPayload(content)
            .WithDefaultAccOptions(request)
            .WithExceptionOnFailure(new AccExceptionMarshaller())
            .SendAsync(new GenericJsonResponseMarshaller<BatchGetVersionWithCustomAttributesResponse>(_jsonSerializerSettings),
                cancellationToken)
            .ConfigureAwait(false);
        return response.Body.Results;
    }

    /// <summary>
    ///     Batch updates custom attributes for a specific version.
    /// </summary>
    /// <param name="request">The request object containing parameters for updating attributes.</param>
    /// <param name="cancellationToken">A CancellationToken to cancel the operation.</param>
    /// <returns>
    ///     A list of <see cref="CustomAttributeValue" /> objects that correspond to the updated custom attributes for the
    ///     provided version.
    /// </returns>
    public async Task<List<CustomAttributeValue>> BatchUpdateVersionCustomAttributesAsync(
        BatchUpdateCustomAttributesRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var encodedVersionId = Uri.EscapeDataString(request.VersionId);

        // Null or empty attribute lists are rejected before any request is built, so no empty
        // batch is ever sent.
        if (request.Attributes == null || request.Attributes.Count == 0)
        {
            throw new ArgumentException("At least one custom attribute must be provided for update.",
                nameof(request.Attributes));
        }

        var requestData = request.Attributes.Select(a => new { id = a.Id, value = a.Value }).ToList();
        // This serializes with default Newtonsoft settings, not _jsonSerializerSettings. A null
        // Value is therefore written as "value": null instead of being dropped.
        var content = Newtonsoft.Json.JsonConvert.SerializeObject(requestData);

        var response = await _restClient
            .BuildRequest(_logger,
                RequestName.BatchUpdateVersionCustomAttributes,
                unitOfWork:
                $"Batch updating {request.Attributes.Count} custom attributes for version {request.VersionId}")
            .POST
            .AddPathFragment(Constants.PathSegments.Bim360DocsV1)
            .AddPathFragment($"projects/{request.ProjectId}")
            .AddPathFragment($"versions/{encodedVersionId}")
            .AddPathFragment(Constants.PathSegments.CustomAttributesBatchUpdate)
            .SendingJsonPayload(content)
            .WithDefaultAccOptions(request)
            .WithExceptionOnFailure(new AccExceptionMarshaller())
            .SendAsync(new GenericJsonResponseMarshaller<BatchUpdateCustomAttributesResponse>(_jsonSerializerSettings),
                cancellationToken)
            .ConfigureAwait(false);
        return response.Body.Results;
    }

    /// <summary>
    /// Only the dm/v3 endpoints below use this. The bim360/docs/v1 calls above pass ProjectId
    /// unchanged.
    /// </summary>
    private static string StripProjectIdPrefix(string projectId)
    {
        // The match is ordinal and case-sensitive. For example, "b.1234" becomes "1234", while
        // "B.1234" and "1234" pass through unchanged.
        return projectId.StartsWith("b.", StringComparison.Ordinal) ? projectId[2..] : projectId;
    }

    /// <inheritdoc />
    public async Task<Entities.Responses.ExtendedProperties.BatchGetExtendedPropertiesResponse>
        BatchGetExtendedPropertiesAsync(
            BatchGetExtendedPropertiesRequest request,
            CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The stripped id is used only in the path. Log text still shows the original ProjectId.
        var projectId = StripProjectIdPrefix(request.ProjectId);

        var requestData = new
        {
            data = request.Data.Select(q => new { urn = q.Urn, @namespace = q.Namespace }).ToList()
        };
        var content = Newtonsoft.Json.JsonConvert.SerializeObject(requestData, _jsonSerializerSettings);

        var response = await _restClient
            .BuildRequest(_logger,
                RequestName.BatchGetExtendedProperties,
                unitOfWork:
                $"Batch getting extended properties for {request.Data.Count} URNs in project {request.ProjectId}")
            .POST
            .AddPathFragment(Constants.PathSegments.DmV3)
            .AddPathFragment($"projects/{projectId}")
            .AddPathFragment(Constants.PathSegments.ExtendedPropertiesBatchGet)
            .SendingJsonPayload(content)
            .WithDefaultAccOptions(request)
            .WithExceptionOnFailure(new AccExceptionMarshaller())
            .SendAsync(
                new GenericJsonResponseMarshaller<Entities.Responses.ExtendedProperties
                    .BatchGetExtendedPropertiesResponse>(_jsonSerializerSettings),
                cancellationToken)
            .ConfigureAwait(false);

        // An empty body maps to an empty response object rather than null.
        return response.Body ?? new Entities.Responses.ExtendedProperties.BatchGetExtendedPropertiesResponse();
    }

    /// <inheritdoc />
    public async Task SetDocumentExtendedPropertiesAsync(
        SetDocumentExtendedPropertiesRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var projectId = StripProjectIdPrefix(request.ProjectId);
        // The document URN is escaped so that its colons stay inside one path segment.
        var encodedDocumentUrn = Uri.EscapeDataString(request.DocumentUrn);

        // The properties are sent wrapped under a top-level "data" key. Null entries are omitted
        // by the shared settings.
        var requestData = new { data = request.Properties };
        var content = Newtonsoft.Json.JsonConvert.SerializeObject(requestData, _jsonSerializerSettings);

        await _restClient
            .BuildRequest(_logger,
                RequestName.SetDocumentExtendedProperties,
                unitOfWork:
                $"Setting extended properties for document {request.DocumentUrn} in project {request.ProjectId}")
            .POST
            .AddPathFragment(Constants.PathSegments.DmV3)
            .AddPathFragment($"projects/{projectId}")
            .AddPathFragment($"documents/{encodedDocumentUrn}")
            .AddPathFragment(Constants.PathSegments.ExtendedProperties)
            .SendingJsonPayload(content)
            .WithDefaultAccOptions(request)
            .WithExceptionOnFailure(new AccExceptionMarshaller())
            .SendAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task SetFolderExtendedPropertiesAsync(
        SetFolderExtendedPropertiesRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var projectId = StripProjectIdPrefix(request.ProjectId);
        // The folder URN is escaped so that its colons and slashes stay inside one path segment.
        var encodedFolderUrn = Uri.EscapeDataString(request.FolderUrn);

        var requestData = new { data = request.Properties };
        var content = Newtonsoft.Json.JsonConvert.SerializeObject(requestData, _jsonSerializerSettings);

        await _restClient
            .BuildRequest(_logger,
                RequestName.SetFolderExtendedProperties,
                unitOfWork:
                $"Setting extended properties for folder {request.FolderUrn} in project {request.ProjectId}")
            .POST
            .AddPathFragment(Constants.PathSegments.DmV3)
            .AddPathFragment($"projects/{projectId}")
            .AddPathFragment($"folders/{encodedFolderUrn}")
            .AddPathFragment(Constants.PathSegments.ExtendedProperties)
            .SendingJsonPayload(content)
            .WithDefaultAccOptions(request)
            .WithExceptionOnFailure(new AccExceptionMarshaller())
            .SendAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<Entities.Responses.Documents.BatchGetDocumentsResponse> BatchGetDocumentsAsync(
        Entities.Requests.Documents.BatchGetDocumentsRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var projectId = StripProjectIdPrefix(request.ProjectId);

        // Ids and Urns go into one request. Either can hold entries, but both must be non-null
        // because their counts are read below.
        var requestData = new { ids = request.Ids, urns = request.Urns };
        var content = Newtonsoft.Json.JsonConvert.SerializeObject(requestData, _jsonSerializerSettings);
        // This total is used only in the log text. For example, 3 ids and 2 urns are logged as 5
        // documents.
        var count = request.Ids.Count + request.Urns.Count;

        var response = await _restClient
            .BuildRequest(_logger,
                RequestName.BatchGetDocuments,
                unitOfWork: $"Batch getting {count} documents in project {request.ProjectId}")
            .POST
            .AddPathFragment(Constants.PathSegments.DmV3)
            .AddPathFragment($"projects/{projectId}")
            .AddPathFragment(Constants.PathSegments.DocumentsBatchGet)
            .SendingJsonPayload(content)
            .WithDefaultAccOptions(request)
            .WithExceptionOnFailure(new AccExceptionMarshaller())
            .SendAsync(
                new GenericJsonResponseMarshaller<Entities.Responses.Documents.BatchGetDocumentsResponse>(
                    _jsonSerializerSettings),
                cancellationToken)
            .ConfigureAwait(false);

        // An empty body maps to an empty response object rather than null.
        return response.Body ?? new Entities.Responses.Documents.BatchGetDocumentsResponse();
    }

    /// <inheritdoc />
    public async Task<Entities.Responses.Folders.BatchGetFoldersResponse> BatchGetFoldersAsync(
        Entities.Requests.Folders.BatchGetFoldersRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var projectId = StripProjectIdPrefix(request.ProjectId);

        var requestData = new { ids = request.Ids, urns = request.Urns };
        var content = Newtonsoft.Json.JsonConvert.SerializeObject(requestData, _jsonSerializerSettings);
        // This total is used only in the log text and needs both Ids and Urns to be non-null.
        var count = request.Ids.Count + request.Urns.Count;

        var response = await _restClient
            .BuildRequest(_logger,
                RequestName.BatchGetFolders,
                unitOfWork: $"Batch getting {count} folders in project {request.ProjectId}")
            .POST
            .AddPathFragment(Constants.PathSegments.DmV3)
            .AddPathFragment($"projects/{projectId}")
            .AddPathFragment(Constants.PathSegments.FoldersBatchGet)
            .SendingJsonPayload(content)
            .WithDefaultAccOptions(request)
            .WithExceptionOnFailure(new AccExceptionMarshaller())
            .SendAsync(
                new GenericJsonResponseMarshaller<Entities.Responses.Folders.BatchGetFoldersResponse>(
                    _jsonSerializerSettings),
                cancellationToken)
            .ConfigureAwait(false);

        // An empty body maps to an empty response object rather than null.
        return response.Body ?? new Entities.Responses.Folders.BatchGetFoldersResponse();
    }
}
