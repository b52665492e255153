/*
 * Wraps the ACC client for hub discovery: one call lists hubs and another fetches a single hub by
 * id. Only the single-hub lookup checks its result, turning a null reply into an exception.
 */
using Autodesk.Acc.Client;
using Autodesk.Acc.Client.Entities.Objects;
using Autodesk.Acc.Client.Entities.Requests;

using Microsoft.Extensions.Logging;

namespace Connectivity.Connector.DataAdapter.Acc.Services;

/// <summary>
/// Service for ACC hub discovery operations.
/// </summary>
internal class HubService
{
    private readonly IClient _client;
    private readonly ILogger _logger;

    /// <summary>
    /// Rejects a null client or logger up front, so later calls need no null checks on either.
    /// </summary>
    public HubService(IClient client, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(logger);
        _client = client;
        _logger = logger;
    }

    /// <summary>
    /// Hands back the client's list as is; no null check is made here.
    /// </summary>
    public async Task<List<HubInfo>> GetHubs()
    {
        return await _client.GetHubs(new GetHubsRequest());
    }

    /// <summary>
    /// Get details for a specific hub by ID
    /// </summary>
    public async Task<HubInfo> GetHub(string hubId)
    {
        var result = await _client.GetHub(new GetHubRequest { HubId = hubId });
        // A null reply covers both an unknown hub id and an empty response; throwing means callers
        // never receive null.
        if (result == null)
        {
            throw new InvalidOperationException($"Hub '{hubId}' not found or returned no data.");
        }
        return result;
    }
}
