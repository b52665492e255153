using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Acc.Client;
using Autodesk.Acc.Client.Entities.CustomAttributes;
using Autodesk.Acc.Client.Entities.Objects;
using Autodesk.Acc.Client.Entities.Requests;
using Autodesk.Vault.Connector.Common.Extensions;
using Microsoft.Extensions.Logging;

namespace Connectivity.Connector.DataAdapter.Acc.Services;

///<summary>
/// Service for managing custom attributes (properties) in Autodesk Construction Cloud.
/// Wraps the ACC Client library's custom attributes methods with pagination handling and logging.
///</summary>
internal class CustomAttributeService
{
    /// <summary>
    /// This default is used when callers do not pass a page size.
    /// </summary>
    private const int DefaultDefinitionsPageSize = 100;

    private readonly IClient _client;
    private readonly ILogger _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="CustomAttributeService"/> class.
    /// </summary>
    /// <param name="client">The authenticated ACC client instance.</param>
    /// <param name="logger">Logger instance for diagnostic and application event logging.</param>
    public CustomAttributeService(IClient client, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(logger);

        _client = client;
        _logger = logger;
    }

    /// <summary>
    /// Retrieves custom attribute definitions for the specified folder with automatic pagination handling.
    /// </summary>
    /// <param name="projectId">The ID of the project.</param>
    /// <param name="folderId">The ID of the folder whose custom property definitions to retrieve.</param>
    /// <param name="pageSize">The page size per request (default 100).</param>
    /// <returns>A list of all custom attribute definitions in the folder.</returns>
    public async Task<List<CustomAttributeDefinition>> GetCustomAttributeDefinitionsAsync(
        string projectId,
        string folderId,
        int pageSize = DefaultDefinitionsPageSize)
    {
        var allDefinitions = new List<CustomAttributeDefinition>();
        var offset = 0;

        // Offset-based paging; the loop stops once the accumulated count reaches the reported
        // total, when a page comes back empty, or when the response has no pagination block.
        while (true)
        {
            var request = new GetCustomAttributeDefinitionsRequest
            {
                ProjectId = projectId,
                FolderId = folderId,
                Limit = pageSize,
                Offset = offset
            };

            var response = await _client.GetCustomAttributeDefinitionsAsync(request);

            allDefinitions.AddRange(response.Results);

            if (response.Pagination is null || response.Results.Count == 0 || allDefinitions.Count >= response.Pagination.TotalResults)
            {
                break;
            }

            // The offset advances by the number of rows returned, so short pages skip no rows.
            offset += response.Results.Count;
        }

        _logger.LogAppEvent(
            LogLevel.Debug,
            "Retrieved {Count} custom attribute definitions for folder {FolderId}",
            allDefinitions.Count,
            folderId);

        return allDefinitions;
    }

    /// <summary>
    /// Creates a new custom attribute definition (property definition) for the specified folder.
    /// </summary>
    /// <param name="projectId">The ID of the project.</param>
    /// <param name="folderId">The ID of the folder in which to create the property definition.</param>
    /// <param name="name">The name of the property.</param>
    /// <param name="type">The data type of the property.</param>
    /// <param name="arrayValues">Optional list of allowed values.</param>
    /// <returns>The newly created <see cref="CustomAttributeDefinition"/>.</returns>
    public async Task<CustomAttributeDefinition> CreateCustomAttributeDefinitionAsync(
        string projectId,
        string folderId,
        string name,
        string type,
        List<string>? arrayValues = null)
    {
        // Arguments go to the client without local validation; a null arrayValues is sent as null,
        // not as an empty list.
        var request = new CreateCustomAttributeDefinitionRequest
        {
            ProjectId = projectId,
            FolderId = folderId,
            Name = name,
            Type = type,
            ArrayValues = arrayValues
        };

        var definition = await _client.CreateCustomAttributeDefinitionAsync(request);

        _logger.LogAppEvent(
            LogLevel.Information,
            "Created custom attribute definition '{Name}' (type: {Type}) for folder {FolderId} - DefinitionId: {DefinitionId}",
            name,
            type,
            folderId,
            definition.Id);

        return definition;
    }

    /// <summary>
    /// Retrieves custom attribute values for the specified version.
    /// </summary>
    /// <param name="projectId">The ID of the project.</param>
    /// <param name="versionId">The ID of the version to retrieve attributes for.</param>
    /// <returns>A list of <see cref="CustomAttributeValue"/> items; empty if no attributes exist.</returns>
    public async Task<List<CustomAttributeValue>> GetVersionCustomAttributesAsync(
        string projectId,
        string versionId)
    {
        var request = new BatchGetCustomAttributesRequest
        {
            ProjectId = projectId,
            Urns = new List<string> { versionId }
        };

        var batchResults = await _client.GetVersionsWithCustomAttributesAsync(request);

        // The first row is taken without matching its URN; no row, or a row with null attributes,
        // gives an empty list rather than null.
        return batchResults.FirstOrDefault()?.CustomAttributes ?? new List<CustomAttributeValue>();
    }

    /// <summary>
    /// Updates multiple custom attributes on the specified version in a single batch operation.
    /// </summary>
    /// <param name="projectId">The ID of the project.</param>
    /// <param name="versionId">The ID of the version to update attributes on.</param>
    /// <param name="attributes">List of <see cref="CustomAttributeValue"/> items to update or add.</param>
    /// <returns>The updated list of <see cref="CustomAttributeValue"/> items.</returns>
    public async Task<List<CustomAttributeValue>> UpdateVersionCustomAttributesAsync(
        string projectId,
        string versionId,
        List<CustomAttributeValue> attributes)
    {
        var request = new BatchUpdateCustomAttributesRequest
        {
            ProjectId = projectId,
            VersionId = versionId,
            Attributes = attributes
        };

        var updatedAttributes = await _client.BatchUpdateVersionCustomAttributesAsync(request);

        // The logged count is the number of attributes requested, not the number the service
        // reports back.
        _logger.LogAppEvent(
            LogLevel.Information,
            "Updated {Count} custom attributes for version {VersionId}",
            attributes.Count,
            versionId);

        // This returns the service's updated list, which may differ from the attributes passed in.
        return updatedAttributes;
    }
}
