namespace Connectivity.Connector.DataAdapter.Acc;

/// <summary>
/// Hands out ACC clients per Vault connection, keyed by the login user id passed as urn.
/// </summary>
public interface IClientManager
{
    /// <summary>
    /// Gets an authorized ACC client.
    /// The urn parameter identifies which Vault connection this client is for.
    /// </summary>
    /// <param name="urn">The connection identifier (urn is the login userId from Vault IClientService.GetConnections()).</param>
    /// <returns>An authorized ACC client.</returns>
    Autodesk.Acc.Client.IClient GetClient(string urn);
}
