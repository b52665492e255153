// Stand-in for the maker's data-management and object-storage SDK clients (Autodesk.DataManagement,
// Autodesk.Oss), which no registry serves: each call is a real JSON:API request to the service at the
// SDK manager's address, signed with the provider's token.
using System.Diagnostics;
using System.Text;
using Autodesk.DataManagement.Model;
using Autodesk.Oss.Model;
using Autodesk.SDKManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Autodesk.DataManagement
{
    /// <summary>A failed call, with the service's response.</summary>
    public class ServiceApiException : HttpRequestException
    {
        public ServiceApiException(HttpResponseMessage response)
            : base($"{(int)response.StatusCode} {response.ReasonPhrase}: {response.RequestMessage?.Method} {response.RequestMessage?.RequestUri}", null, response.StatusCode)
        {
            HttpResponseMessage = response;
        }

        public HttpResponseMessage HttpResponseMessage { get; }
    }

    /// <summary>
    /// Calls on the JSON:API data-management service. Each call takes the optional user to act as
    /// (x-user-id) and region (x-ads-region); print writes the request and its outcome to the trace.
    /// </summary>
    public class SdkClientBase
    {
        internal static readonly JsonSerializerSettings Settings = new()
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            Converters = { new StringEnumConverter() },
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None
        };

        private readonly SDKManager.SDKManager _sdkManager;
        private readonly IAuthenticationProvider _authenticationProvider;

        protected SdkClientBase(SDKManager.SDKManager sdkManager, IAuthenticationProvider authenticationProvider)
        {
            _sdkManager = sdkManager;
            _authenticationProvider = authenticationProvider;
        }

        internal static string Path(params object?[] segments)
            => string.Join("/", segments.Select(s => Uri.EscapeDataString(Convert.ToString(s, System.Globalization.CultureInfo.InvariantCulture) ?? "")));

        internal static string Query(params (string Name, object? Value)[] items)
        {
            var set = items.Where(i => i.Value != null && !(i.Value is System.Collections.ICollection { Count: 0 }))
                .Select(i => Uri.EscapeDataString(i.Name) + "=" + Uri.EscapeDataString(i.Value is System.Collections.IEnumerable list && i.Value is not string
                    ? string.Join(",", list.Cast<object>().Select(v => JsonConvert.SerializeObject(v, Settings).Trim('"')))
                    : JsonConvert.SerializeObject(i.Value, Settings).Trim('"')))
                .ToList();
            return set.Count == 0 ? "" : "?" + string.Join("&", set);
        }

        internal async Task<HttpResponseMessage> SendAsync(HttpMethod method, string pathAndQuery, HttpContent? content,
            string? xUserId, string? region, bool print, Action<HttpRequestMessage>? prepare = null)
        {
            var request = new HttpRequestMessage(method, pathAndQuery) { Content = content };
            if (!string.IsNullOrEmpty(xUserId))
                request.Headers.Add("x-user-id", xUserId);
            if (!string.IsNullOrEmpty(region))
                request.Headers.Add("x-ads-region", region);
            prepare?.Invoke(request);
            try
            {
                var response = await _sdkManager.SendAsync(request, _authenticationProvider, r => new ServiceApiException(r)).ConfigureAwait(false);
                if (print)
                    Trace.WriteLine($"{method} {pathAndQuery} -> {(int)response.StatusCode}");
                return response;
            }
            catch (HttpRequestException ex) when (print)
            {
                Trace.WriteLine($"{method} {pathAndQuery} failed: {ex.Message}");
                throw;
            }
        }

        internal async Task<T> SendAsync<T>(HttpMethod method, string pathAndQuery, object? body, string? xUserId, string? region, bool print)
        {
            var content = body == null ? null
                : new StringContent(JsonConvert.SerializeObject(body, Settings), Encoding.UTF8, "application/vnd.api+json");
            using var response = await SendAsync(method, pathAndQuery, content, xUserId, region, print).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false), Settings)!;
        }
    }

    public class DataManagementClient : SdkClientBase
    {
        public DataManagementClient(SDKManager.SDKManager sdkManager, IAuthenticationProvider authenticationProvider)
            : base(sdkManager, authenticationProvider)
        {
        }

        public Task<Hubs> GetHubsAsync(string? xUserId, List<string>? filterId, List<string>? filterName, List<string>? filterExtensionType, string? region, bool print)
            => SendAsync<Hubs>(HttpMethod.Get, "project/v1/hubs" + Query(("filter[id]", filterId), ("filter[name]", filterName), ("filter[extension.type]", filterExtensionType)), null, xUserId, region, print);

        public Task<Hub> GetHubAsync(string? hubId, string? xUserId, string? region, bool print)
            => SendAsync<Hub>(HttpMethod.Get, Path("project", "v1", "hubs", hubId), null, xUserId, region, print);

        public Task<Projects> GetHubProjectsAsync(string? hubId, string? xUserId, List<string>? filterId, List<string>? filterExtensionType, int pageNumber, int pageLimit, string? region, bool print)
            => SendAsync<Projects>(HttpMethod.Get, Path("project", "v1", "hubs", hubId, "projects")
                + Query(("filter[id]", filterId), ("filter[extension.type]", filterExtensionType), ("page[number]", pageNumber), ("page[limit]", pageLimit)), null, xUserId, region, print);

        public Task<Project> GetProjectAsync(string? hubId, string? projectId, string? xUserId, string? region, bool print)
            => SendAsync<Project>(HttpMethod.Get, Path("project", "v1", "hubs", hubId, "projects", projectId), null, xUserId, region, print);

        public Task<TopFolders> GetProjectTopFoldersAsync(string? hubId, string? projectId, string? xUserId, bool excludeDeleted, bool projectFilesOnly, string? region, bool print)
            => SendAsync<TopFolders>(HttpMethod.Get, Path("project", "v1", "hubs", hubId, "projects", projectId, "topFolders")
                + Query(("excludeDeleted", excludeDeleted ? true : null), ("projectFilesOnly", projectFilesOnly ? true : null)), null, xUserId, region, print);

        /// <summary>
        /// ifModifiedSince is accepted but never sent, unlike the SDK, which passes it as an
        /// If-Modified-Since header.
        /// </summary>
        public Task<Folder> GetFolderAsync(string? projectId, string? folderId, string? ifModifiedSince, string? xUserId, string? region, bool print)
            => SendAsync<Folder>(HttpMethod.Get, Path("data", "v1", "projects", projectId, "folders", folderId), null, xUserId, region, print);

        public Task<Folder> GetFolderParentAsync(string? projectId, string? folderId, string? xUserId, string? region, bool print)
            => SendAsync<Folder>(HttpMethod.Get, Path("data", "v1", "projects", projectId, "folders", folderId, "parent"), null, xUserId, region, print);

        public Task<Folder> CreateFolderAsync(string? projectId, FolderPayload payload, string? xUserId, string? region, bool print)
            => SendAsync<Folder>(HttpMethod.Post, Path("data", "v1", "projects", projectId, "folders"), payload, xUserId, region, print);

        public Task<Folder> PatchFolderAsync(string? projectId, string? folderId, ModifyFolderPayload payload, string? xUserId, string? region, bool print)
            => SendAsync<Folder>(HttpMethod.Patch, Path("data", "v1", "projects", projectId, "folders", folderId), payload, xUserId, region, print);

        public Task<Search> GetFolderSearchAsync(string? projectId, string? folderId, string? filterFieldName, List<string>? filterValue, int pageNumber, string? xUserId, bool print)
            => SendAsync<Search>(HttpMethod.Get, Path("data", "v1", "projects", projectId, "folders", folderId, "search")
                + Query(($"filter[{filterFieldName}]", string.IsNullOrEmpty(filterFieldName) ? null : filterValue), ("page[number]", pageNumber)), null, xUserId, null, print);

        public Task<FolderContents> GetFolderContentsAsync(string? projectId, string? folderId, string? xUserId, List<FilterType>? filterType,
            List<string>? filterId, List<string>? filterExtensionType, List<string>? filterLastModifiedTimeRollup, int pageNumber, int pageLimit,
            bool includeHidden, string? pageCursor, bool print)
            => SendAsync<FolderContents>(HttpMethod.Get, Path("data", "v1", "projects", projectId, "folders", folderId, "contents")
                + Query(("filter[type]", filterType), ("filter[id]", filterId), ("filter[extension.type]", filterExtensionType),
                    ("filter[lastModifiedTimeRollup]", filterLastModifiedTimeRollup), ("page[number]", pageNumber), ("page[limit]", pageLimit),
                    ("page[cursor]", pageCursor), ("includeHidden", includeHidden ? true : null)), null, xUserId, null, print);

        public Task<Item> GetItemAsync(string? projectId, string? itemId, string? xUserId, bool includePathInProject, string? region, bool print)
            => SendAsync<Item>(HttpMethod.Get, Path("data", "v1", "projects", projectId, "items", itemId)
                + Query(("includePathInProject", includePathInProject ? true : null)), null, xUserId, region, print);

        public Task<CreatedItem> CreateItemAsync(string? projectId, ItemPayload payload, string? xUserId, string? copyFrom, string? region, bool print)
            => SendAsync<CreatedItem>(HttpMethod.Post, Path("data", "v1", "projects", projectId, "items") + Query(("copyFrom", copyFrom)), payload, xUserId, region, print);

        public Task<Item> PatchItemAsync(string? projectId, string? itemId, ModifyItemPayload payload, string? xUserId, string? region, bool print)
            => SendAsync<Item>(HttpMethod.Patch, Path("data", "v1", "projects", projectId, "items", itemId), payload, xUserId, region, print);

        public Task<ItemTip> GetItemTipAsync(string? projectId, string? itemId, string? xUserId, string? region, bool print)
            => SendAsync<ItemTip>(HttpMethod.Get, Path("data", "v1", "projects", projectId, "items", itemId, "tip"), null, xUserId, region, print);

        public Task<Folder> GetItemParentFolderAsync(string? projectId, string? itemId, string? xUserId, string? region, bool print)
            => SendAsync<Folder>(HttpMethod.Get, Path("data", "v1", "projects", projectId, "items", itemId, "parent"), null, xUserId, region, print);

        public Task<Versions> GetItemVersionsAsync(string? projectId, string? itemId, string? xUserId, List<string>? filterType, List<string>? filterId,
            List<string>? filterExtensionType, int pageNumber, int pageLimit, string? region, bool print)
            => SendAsync<Versions>(HttpMethod.Get, Path("data", "v1", "projects", projectId, "items", itemId, "versions")
                + Query(("filter[type]", filterType), ("filter[id]", filterId), ("filter[extension.type]", filterExtensionType),
                    ("page[number]", pageNumber), ("page[limit]", pageLimit)), null, xUserId, region, print);

        public Task<ModelVersion> GetVersionAsync(string? projectId, string? versionId, string? xUserId, string? region, bool print)
            => SendAsync<ModelVersion>(HttpMethod.Get, Path("data", "v1", "projects", projectId, "versions", versionId), null, xUserId, region, print);

        public Task<CreatedVersion> CreateVersionAsync(string? projectId, VersionPayload payload, string? xUserId, string? copyFrom, string? region, bool print)
            => SendAsync<CreatedVersion>(HttpMethod.Post, Path("data", "v1", "projects", projectId, "versions") + Query(("copyFrom", copyFrom)), payload, xUserId, region, print);

        public Task<ModelVersion> PatchVersionAsync(string? projectId, string? versionId, ModifyVersionPayload payload, string? xUserId, bool print)
            => SendAsync<ModelVersion>(HttpMethod.Patch, Path("data", "v1", "projects", projectId, "versions", versionId), payload, xUserId, null, print);

        public Task<Model.Storage> CreateStorageAsync(string? projectId, StoragePayload payload, string? xUserId, string? region, bool print)
            => SendAsync<Model.Storage>(HttpMethod.Post, Path("data", "v1", "projects", projectId, "storage"), payload, xUserId, region, print);
    }
}

namespace Autodesk.Oss.Model
{
    public enum DownloadStatus
    {
        Complete,
        Chunked,
        Fallback
    }

    public class ObjectDetails
    {
        public string? BucketKey { get; set; }
        public string? ObjectKey { get; set; }
        public string? ObjectId { get; set; }
        public long Size { get; set; }
    }

    public class Signeds3downloadResponse
    {
        public DownloadStatus Status { get; set; }
        public string? Url { get; set; }
        public long Size { get; set; }
    }
}

namespace Autodesk.Oss
{
    /// <summary>Object storage: uploads bytes to a bucket and hands out signed download URLs.</summary>
    public class OssClient : DataManagement.SdkClientBase
    {
        public OssClient(SDKManager.SDKManager sdkManager, IAuthenticationProvider authenticationProvider)
            : base(sdkManager, authenticationProvider)
        {
        }

        /// <param name="contentType">The stored object's media type; application/octet-stream when not given.</param>
        /// <param name="ossPublicAuth">A public-resource token sent as x-ads-public-auth when not empty.</param>
        /// <param name="progress">Told the percentage sent, 100 once the upload is stored.</param>
        public async Task<ObjectDetails> UploadObjectAsync(string bucketKey, string objectKey, Stream sourceToUpload,
            string? contentType = default, string? ossPublicAuth = null, IProgress<int>? progress = null)
        {
            var content = new StreamContent(sourceToUpload);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType ?? "application/octet-stream");
            // The whole stream goes up in one PUT to the bucket's object path, whereas the SDK
            // uploads through signed S3 URLs, in parts for large files.
            using var response = await SendAsync(HttpMethod.Put, Path("oss", "v2", "buckets", bucketKey, "objects", objectKey), content, null, null, false,
                request =>
                {
                    if (!string.IsNullOrEmpty(ossPublicAuth))
                        request.Headers.Add("x-ads-public-auth", ossPublicAuth);
                }).ConfigureAwait(false);
            // Progress is reported once, as 100, after the upload returns; the SDK reports it as
            // the parts are sent.
            progress?.Report(100);
            return JsonConvert.DeserializeObject<ObjectDetails>(await response.Content.ReadAsStringAsync().ConfigureAwait(false), Settings)!;
        }

        public Task<Signeds3downloadResponse> SignedS3DownloadAsync(string bucketKey, string objectKey)
            => SendAsync<Signeds3downloadResponse>(HttpMethod.Get, Path("oss", "v2", "buckets", bucketKey, "objects", objectKey, "signeds3download"), null, null, null, false);
    }
}
