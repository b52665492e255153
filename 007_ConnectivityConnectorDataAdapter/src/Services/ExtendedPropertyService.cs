using System.Globalization;

using Autodesk.Acc.Client;
using Autodesk.Acc.Client.Entities.Requests;
using Autodesk.Acc.Client.Entities.Responses.ExtendedProperties;
using Autodesk.Vault.Connector.Common.Extensions;

using Connectivity.Connector.DataAdapter.Acc.Models;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json.Linq;

namespace Connectivity.Connector.DataAdapter.Acc.Services;

/// <summary>
/// Internal service for getting and setting PDM extended properties on files and folders.
/// </summary>
internal class ExtendedPropertyService
{
    /// <summary>
    /// Get PDM extended properties for a file version.
    /// Returns null if no PDM properties exist.
    /// </summary>
    public async Task<FileExtendedProperties> GetFileExtendedPropertiesByVersionUrnAsync(string projectId, string fileVersionUrn)
    {
        // Both lookups share this path, so a version URN and a master URN return the same shape
        // and differ only in the log text.
        var props = await TryGetFileExtendedPropertiesAsync(projectId, fileVersionUrn);

        if (props == null)
        {
            _logger.LogAppEvent(LogLevel.Debug, "No pdm extended properties found for file version {FileVersionUrn} in project {ProjectId}", fileVersionUrn, projectId);
            return null;
        }

        _logger.LogAppEvent(LogLevel.Debug, "Retrieved pdm extended properties for file version {FileVersionUrn} in project {ProjectId}", fileVersionUrn, projectId);

        return props;
    }

    /// <summary>
    /// Gets the PDM extended properties stored on a file master. Returns null when the master has
    /// no entry under the pdm namespace.
    /// </summary>
    public async Task<FileExtendedProperties> GetFileExtendedPropertiesByMasterUrnAsync(string projectId, string fileMasterUrn)
    {
        var props = await TryGetFileExtendedPropertiesAsync(projectId, fileMasterUrn);

        if (props == null)
        {
            _logger.LogAppEvent(LogLevel.Debug, "No pdm extended properties found for file master {FileMasterUrn} in project {ProjectId}", fileMasterUrn, projectId);
            return null;
        }

        _logger.LogAppEvent(LogLevel.Debug, "Retrieved pdm extended properties for file master {FileMasterUrn} in project {ProjectId}", fileMasterUrn, projectId);

        return props;
    }

    /// <summary>
    /// Null means the batch-get gave no result for this URN or no pdm namespace on it. Errors from
    /// the batch call are only logged, so a failed lookup also comes back as null.
    /// </summary>
    private async Task<FileExtendedProperties> TryGetFileExtendedPropertiesAsync(string projectId, string urn)
    {
        var pdmProperties = await TryGetPdmPropertiesAsync(projectId, urn);
        return pdmProperties == null ? null : ParseFileExtendedProperties(pdmProperties);
    }

    /// <summary>
    /// Set PDM extended properties for a file version and its file master.
    /// Merges with existing properties (creates if none exist).
    /// </summary>
    /// <param name="projectId">Project identifier (without b. prefix)</param>
    /// <param name="fileVersionUrn">The file version URN to apply properties to</param>
    /// <param name="fileMasterUrn">The file master (lineage root) URN</param>
    /// <param name="properties">Properties to set (only non-null values are sent)</param>
    /// <param name="accTargetFileVersion">Target file version written to the file master, when given</param>
    public async Task SetFileExtendedPropertiesAsync(string projectId, string fileVersionUrn, string fileMasterUrn, FileExtendedProperties properties, int? accTargetFileVersion = null)
    {
        // Both URNs are checked before any write, so a missing master URN never leaves a version
        // written without its master.
        ArgumentException.ThrowIfNullOrEmpty(fileVersionUrn);
        ArgumentException.ThrowIfNullOrEmpty(fileMasterUrn);

        // The version gets the full payload built from the given properties.
        var versionPayload = BuildFilePayload(properties);
        // The version is written first. If the master write below fails, the version keeps its new
        // values and the two can disagree until a retry.
        await SetDocumentExtendedPropertiesInternalAsync(projectId, fileVersionUrn, versionPayload);
        _logger.LogAppEvent(LogLevel.Information, "Set {Count} pdm extended properties for file version {FileVersionUrn} in project {ProjectId}", versionPayload.Count, fileVersionUrn, projectId);

        // The master gets the same payload plus the target file version, when one is given.
        var lineagePayload = new Dictionary<string, object>(versionPayload);
        if (accTargetFileVersion.HasValue)
        {
            // The key gets the "pdm:" prefix by hand because it skips AddIfNotNull. The key must
            // match what AddIfNotNull builds for TargetFileVersion, or a read will not find it.
            lineagePayload["pdm:target-file-version"] = accTargetFileVersion.Value;
        }
        try
        {
            await SetDocumentExtendedPropertiesInternalAsync(projectId, fileMasterUrn, lineagePayload);
        }
        catch (Exception ex)
        {
            // The exception is rethrown after logging, so callers still see the failure. The log
            // records that the version is already written.
            _logger.LogAppEvent(LogLevel.Warning, ex,
                "File master extended-property write failed for {FileMasterUrn} in project {ProjectId}; version write already succeeded", fileMasterUrn, projectId);
            throw;
        }

        _logger.LogAppEvent(LogLevel.Information, "Set {Count} pdm extended properties for file master {FileMasterUrn} in project {ProjectId}", lineagePayload.Count, fileMasterUrn, projectId);
    }

    /// <summary>
    /// Get PDM extended properties for a folder.
    /// Returns null if no PDM properties exist.
    /// </summary>
    public async Task<FolderExtendedProperties> GetFolderExtendedPropertiesAsync(string projectId, string folderUrn)
    {
        // Folders share the base keys with files but never read the file ids, version or target
        // version.
        var pdmProperties = await TryGetPdmPropertiesAsync(projectId, folderUrn);

        if (pdmProperties == null)
        {
            _logger.LogAppEvent(LogLevel.Debug, "No pdm extended properties found for folder {FolderUrn} in project {ProjectId}", folderUrn, projectId);
            return null;
        }

        var props = new FolderExtendedProperties();
        PopulateBaseProperties(props, pdmProperties);

        _logger.LogAppEvent(LogLevel.Debug, "Retrieved pdm extended properties for folder {FolderUrn} in project {ProjectId}", folderUrn, projectId);

        return props;
    }

    /// <summary>
    /// Set PDM extended properties for a folder.
    /// Merges with existing properties (creates if none exist).
    /// Note: Folders do not support target-file-version.
    /// </summary>
    /// <param name="projectId">Project identifier (without b. prefix)</param>
    /// <param name="folderUrn">The folder URN</param>
    /// <param name="properties">Properties to set (only non-null values are sent)</param>
    public async Task SetFolderExtendedPropertiesAsync(string projectId, string folderUrn, FolderExtendedProperties properties)
    {
        // Only the base keys are sent, so no file-level or target-version keys are ever written to
        // a folder.
        var payload = BuildBasePayload(properties);
        await SetFolderExtendedPropertiesInternalAsync(projectId, folderUrn, payload);
        _logger.LogAppEvent(LogLevel.Information, "Set {Count} pdm extended properties for folder {FolderUrn} in project {ProjectId}", payload.Count, folderUrn, projectId);
    }

    /// <summary>
    /// Any key that is missing or unreadable becomes null on the result, so a partly written entry
    /// still parses.
    /// </summary>
    private static FileExtendedProperties ParseFileExtendedProperties(Dictionary<string, JToken> pdmProperties)
    {
        var props = new FileExtendedProperties
        {
            FileMasterId = GetStringValue(pdmProperties, PropertyNames.FileMasterId),
            FileVersionId = GetStringValue(pdmProperties, PropertyNames.FileVersionId),
            FileVersion = GetIntValue(pdmProperties, PropertyNames.FileVersion),
            TargetFileVersion = GetIntValue(pdmProperties, PropertyNames.TargetFileVersion)
        };

        PopulateBaseProperties(props, pdmProperties);

        return props;
    }

    const string PdmNamespace = "pdm";

    #region pdm-Scoped API Helpers

    private readonly IClient _client;
    private readonly ILogger _logger;

    public ExtendedPropertyService(IClient client, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(logger);
        _client = client;
        _logger = logger;
    }

    /// <summary>
    /// Get pdm properties for a document or folder URN.
    /// Returns null if no pdm properties exist.
    /// </summary>
    private async Task<Dictionary<string, JToken>> TryGetPdmPropertiesAsync(string projectId, string urn)
    {
        // The batch endpoint is queried with a single URN, limited to the pdm namespace.
        var queries = new List<ExtendedPropertyQuery>
        {
            new() { Urn = urn, Namespace = PdmNamespace }
        };
        var rawResponse = await GetExtendedPropertiesAsync(projectId, queries);
        // The result is matched by exact URN rather than taken by position, so a reply holding
        // other URNs or errors only yields null.
        var urnResult = rawResponse.Results.FirstOrDefault(r => r.Urn == urn);
        if (urnResult == null || !urnResult.ExtendedProperties.TryGetValue(PdmNamespace, out var pdmProperties))
        {
            return null;
        }

        return pdmProperties;
    }

    /// <summary>
    /// Low-level batch-get wrapper. Does NOT filter Errors — callers must handle
    /// Code=NOT_FOUND etc. to distinguish "URN missing" from "other error". Any
    /// errors in the response are logged.
    /// </summary>
    private async Task<BatchGetExtendedPropertiesResponse> GetExtendedPropertiesAsync(string projectId, List<ExtendedPropertyQuery> queries)
    {
        var response = await _client.BatchGetExtendedPropertiesAsync(new BatchGetExtendedPropertiesRequest()
        {
            ProjectId = projectId,
            Data = queries
        });

        // Errors are only logged and never thrown. Callers cannot tell a missing URN from a failed
        // lookup unless they inspect Errors themselves.
        foreach (var err in response.Errors)
        {
            _logger.LogAppEvent(LogLevel.Warning, "Batch-get extended properties failed for URN {Urn}: [{Code}] {Title} - {Detail} in project {ProjectId}",
                err.Urn, err.Code, err.Title, err.Detail, projectId);
        }

        return response;
    }

    /// <summary>
    /// Internal API call to set pdm properties on a document.
    /// </summary>
    private async Task SetDocumentExtendedPropertiesInternalAsync(string projectId, string documentUrn, Dictionary<string, object> properties)
    {
        await _client.SetDocumentExtendedPropertiesAsync(new SetDocumentExtendedPropertiesRequest()
        {
            ProjectId = projectId,
            DocumentUrn = documentUrn,
            Properties = properties
        });
    }

    /// <summary>
    /// Internal API call to set pdm properties on a folder.
    /// </summary>
    private async Task SetFolderExtendedPropertiesInternalAsync(string projectId, string folderUrn, Dictionary<string, object> properties)
    {
        await _client.SetFolderExtendedPropertiesAsync(new SetFolderExtendedPropertiesRequest()
        {
            ProjectId = projectId,
            FolderUrn = folderUrn,
            Properties = properties
        });
    }

    #endregion

    #region Static POCO Helpers

    /// <summary>
    /// Keys as stored without the namespace. Writes add the "pdm:" prefix, and reads look them up
    /// bare inside the pdm namespace dictionary.
    /// </summary>
    private static class PropertyNames
    {
        public const string FileMasterId = "file-master-id";
        public const string FileVersionId = "file-version-id";
        public const string FileVersion = "file-version";
        public const string FolderPath = "folder-path";
        public const string SourceType = "source-type";
        public const string SourceId = "source-id";
        public const string SyncMappingId = "sync-mapping-id";
        public const string TargetFileVersion = "target-file-version";
        /// <summary>
        /// The metadata keys are only read and never appear in any payload.
        /// </summary>
        public const string UpdatedAt = "updatedAt";
        public const string UpdatedBy = "updatedBy";
    }

    private static void PopulateBaseProperties(ExtendedPropertiesBase target, Dictionary<string, JToken> pdmProperties)
    {
        target.SourceType = GetStringValue(pdmProperties, PropertyNames.SourceType);
        target.SourceId = GetStringValue(pdmProperties, PropertyNames.SourceId);
        target.FolderPath = GetStringValue(pdmProperties, PropertyNames.FolderPath);
        target.SyncMappingId = GetStringValue(pdmProperties, PropertyNames.SyncMappingId);

        // Metadata is always a new object, even when neither key is present; then both of its
        // fields are null.
        target.Metadata = new ExtendedPropertyMetadata
        {
            UpdatedAt = GetDateTimeValue(pdmProperties, PropertyNames.UpdatedAt),
            UpdatedBy = GetStringValue(pdmProperties, PropertyNames.UpdatedBy)
        };
    }

    /// <summary>
    /// Full payload for file-level writes: the base properties plus file master id,
    /// file version id and file version.
    /// </summary>
    private static Dictionary<string, object> BuildFilePayload(FileExtendedProperties properties)
    {
        var payload = BuildBasePayload(properties);

        AddIfNotNull(payload, PropertyNames.FileMasterId, properties.FileMasterId);
        AddIfNotNull(payload, PropertyNames.FileVersionId, properties.FileVersionId);
        AddIfNotNull(payload, PropertyNames.FileVersion, properties.FileVersion);
        return payload;
    }

    private static Dictionary<string, object> BuildBasePayload(ExtendedPropertiesBase properties)
    {
        var payload = new Dictionary<string, object>();

        // Null values are left out rather than sent, so a write cannot clear an existing property.
        // Properties that are not sent stay as they are on the platform.
        AddIfNotNull(payload, PropertyNames.SourceType, properties.SourceType);
        AddIfNotNull(payload, PropertyNames.SourceId, properties.SourceId);
        AddIfNotNull(payload, PropertyNames.FolderPath, properties.FolderPath);
        AddIfNotNull(payload, PropertyNames.SyncMappingId, properties.SyncMappingId);

        return payload;
    }

    /// <summary>
    /// Values may arrive as primitives (string, int, bool) or as
    /// { "value": ..., "type": "string" } objects depending on how the
    /// property was written.
    /// </summary>
    private static string GetStringValue(Dictionary<string, JToken> properties, string key)
    {
        if (!properties.TryGetValue(key, out var value))
        {
            return null;
        }

        // Handles the wrapped form, for example {"value":"abc","type":"string"}, which yields
        // "abc".
        if (value.Type == JTokenType.Object)
        {
            return value.Value<string>("value");
        }

        return value.Value<string>();
    }

    private static int? GetIntValue(Dictionary<string, JToken> properties, string key)
    {
        if (!properties.TryGetValue(key, out var value))
        {
            return null;
        }

        if (value.Type == JTokenType.Object)
        {
            // A wrapped value such as {"value":3} yields 3. Plain form: a JSON 3 also yields 3.
            return value.Value<int?>("value");
        }

        return value.Value<int?>();
    }

    private static DateTime? GetDateTimeValue(Dictionary<string, JToken> properties, string key)
    {
        var stringValue = GetStringValue(properties, key);
        if (stringValue == null)
        {
            return null;
        }

        // RoundtripKind keeps the Kind implied by the text. "2020-01-02T03:04:05Z" parses as UTC,
        // while text with no offset gives Unspecified. Text that cannot be parsed becomes null
        // rather than an error.
        if (DateTime.TryParse(stringValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dateValue))
        {
            return dateValue;
        }

        return null;
    }

    private static void AddIfNotNull(Dictionary<string, object> payload, string propertyName, object value)
    {
        if (value != null)
        {
            // Writing through the indexer means a repeated key overwrites the earlier value
            // instead of throwing.
            payload[$"pdm:{propertyName}"] = value;
        }
    }

    #endregion
}
