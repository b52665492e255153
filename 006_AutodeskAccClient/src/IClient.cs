/*
 * Declares the asynchronous operations of a client for hubs, projects, folders, items, versions,
 * storage, uploads, custom attributes, extended properties and batch lookups of documents and
 * folders. Each method takes one request object carrying its inputs and an optional cancellation
 * token that defaults to none. The interface extends IDisposable, so whoever holds an
 * implementation disposes of it when finished.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Acc.Client.Entities.CustomAttributes;
using Autodesk.Acc.Client.Entities.Objects;
using Autodesk.Acc.Client.Entities.Requests;
using Autodesk.Acc.Client.Entities.Responses.ExtendedProperties;
using Autodesk.Acc.Client.Entities.Responses.Documents;
using Autodesk.Acc.Client.Entities.Responses.Folders;
using Autodesk.Acc.Client.Entities.Requests.Documents;
using Autodesk.Acc.Client.Entities.Requests.Folders;

namespace Autodesk.Acc.Client
{
    /// <summary>
    /// Client interface
    /// </summary>
    public interface IClient : System.IDisposable
    {
        /// <summary>
        /// Hubs come back as a plain list, while GetHub returns a single HubInfo for the hub its
        /// request selects.
        /// </summary>
        Task<List<HubInfo>> GetHubs(GetHubsRequest request, System.Threading.CancellationToken ctx = default);
        Task<HubInfo> GetHub(GetHubRequest request, System.Threading.CancellationToken ctx = default);
        
        /// <summary>
        /// Project lookups follow the same pattern as the hub pair: a list for many projects, one
        /// ProjectInfo for a single project.
        /// </summary>
        Task<List<ProjectInfo>> GetProjects(GetProjectsRequest request, System.Threading.CancellationToken ctx = default);
        Task<ProjectInfo> GetProject(GetProjectRequest request, System.Threading.CancellationToken ctx = default);

        /// <summary>
        /// Returns the top folders of the project as a list of the same FolderInfo type that the
        /// single-folder calls below return.
        /// </summary>
        Task<List<FolderInfo>> GetProjectTopFolders(GetProjectTopFoldersRequest request, System.Threading.CancellationToken ctx = default);
        
        Task<FolderInfo> GetFolder(GetFolderRequest request, System.Threading.CancellationToken ctx = default);
        /// <summary>
        /// The parent is returned as a FolderInfo, the same shape GetFolder gives.
        /// </summary>
        Task<FolderInfo> GetFolderParent(GetFolderParentRequest request, System.Threading.CancellationToken ctx = default);
        Task<FolderInfo> CreateFolder(CreateFolderRequest request, System.Threading.CancellationToken ctx = default);
        Task<FolderInfo> PatchFolder(PatchFolderRequest request, System.Threading.CancellationToken ctx = default);
        /// <summary>
        /// Searching returns a FolderSearchResult while listing returns a FolderContentsInfo, so
        /// the two calls give different result types.
        /// </summary>
        Task<FolderSearchResult> SearchFolderContents(SearchFolderContentsRequest request, System.Threading.CancellationToken ctx = default);
        Task<FolderContentsInfo> GetFolderContents(GetFolderContentsRequest request, System.Threading.CancellationToken ctx = default);
        
        Task<ItemInfo> GetItem(GetItemRequest request, System.Threading.CancellationToken ctx = default);
        Task<ItemInfo> CreateItem(CreateItemRequest request, System.Threading.CancellationToken ctx = default);
        Task<ItemInfo> PatchItem(PatchItemRequest request, System.Threading.CancellationToken ctx = default);
        /// <summary>
        /// The tip is returned as a VersionInfo, not an ItemInfo, so it is one version of the item.
        /// </summary>
        Task<VersionInfo> GetItemTip(GetItemTipRequest request, System.Threading.CancellationToken ctx = default);
        Task<FolderInfo> GetItemParentFolder(GetItemParentFolderRequest request, System.Threading.CancellationToken ctx = default);
        
        /// <summary>
        /// Versions are wrapped in a PagedResult rather than the bare List the hub, project and
        /// top-folder calls return.
        /// </summary>
        Task<PagedResult<VersionInfo>> GetVersions(GetVersionsRequest request, System.Threading.CancellationToken ctx = default);
        Task<VersionInfo> GetVersion(GetVersionRequest request, System.Threading.CancellationToken ctx = default);
        Task<VersionInfo> CreateVersion(CreateVersionRequest request, System.Threading.CancellationToken ctx = default);
        Task<VersionInfo> PatchVersion(PatchVersionRequest request, System.Threading.CancellationToken ctx = default);

        /// <summary>
        /// CreateStorage returns a StorageInfo. UploadObject completes with no value, and
        /// GetSignedDownloadUrl yields the URL as a plain string.
        /// </summary>
        Task<StorageInfo> CreateStorage(CreateStorageRequest request, System.Threading.CancellationToken ctx = default);
        Task UploadObject(UploadObjectRequest request, System.Threading.CancellationToken ctx = default);
        Task<string> GetSignedDownloadUrl(GetSignedDownloadUrlRequest request, System.Threading.CancellationToken ctx = default);

        /// <summary>
        /// From here on, the method names end in Async. The custom attribute calls return either a
        /// response object or the definitions or values themselves.
        /// </summary>
        Task<GetCustomAttributeDefinitionsResponse> GetCustomAttributeDefinitionsAsync(
            GetCustomAttributeDefinitionsRequest request, System.Threading.CancellationToken ctx = default);
        
        Task<CustomAttributeDefinition> CreateCustomAttributeDefinitionAsync(
            CreateCustomAttributeDefinitionRequest request, System.Threading.CancellationToken ctx = default);
        
        /// <summary>
        /// Reads versions together with their custom attributes through one batch request and
        /// returns them as a single list.
        /// </summary>
        Task<List<VersionWithCustomAttributesBatchGetResult>> GetVersionsWithCustomAttributesAsync(BatchGetCustomAttributesRequest request, System.Threading.CancellationToken ctx = default);

        Task<List<CustomAttributeValue>> BatchUpdateVersionCustomAttributesAsync(
            BatchUpdateCustomAttributesRequest request, System.Threading.CancellationToken ctx = default);

        Task<BatchGetExtendedPropertiesResponse> BatchGetExtendedPropertiesAsync(
            BatchGetExtendedPropertiesRequest request, System.Threading.CancellationToken ctx = default);

        /// <summary>
        /// Both Set calls return a bare Task, so they complete without a result value.
        /// </summary>
        Task SetDocumentExtendedPropertiesAsync(
            SetDocumentExtendedPropertiesRequest request, System.Threading.CancellationToken ctx = default);

        Task SetFolderExtendedPropertiesAsync(
            SetFolderExtendedPropertiesRequest request, System.Threading.CancellationToken ctx = default);

        /// <summary>
        /// The batch document and folder reads each return their own response wrapper instead of a
        /// list.
        /// </summary>
        Task<BatchGetDocumentsResponse> BatchGetDocumentsAsync(
            BatchGetDocumentsRequest request, System.Threading.CancellationToken ctx = default);

        Task<BatchGetFoldersResponse> BatchGetFoldersAsync(
            BatchGetFoldersRequest request, System.Threading.CancellationToken ctx = default);
    }
}
