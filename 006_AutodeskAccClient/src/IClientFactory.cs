namespace Autodesk.Acc.Client;

/// <summary>
///     Makes <see cref="IClient" /> instances from the client defaults; registered by AddAccClient.
/// </summary>
public interface IClientFactory : Http.DevPortal.IOAuth2ClientFactory<IClient>
{
}
