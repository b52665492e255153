using Microsoft.Extensions.DependencyInjection;

namespace Connectivity.Connector.DataAdapter.Acc.Extensions;

/// <summary>
/// Registers only the client manager; the item, version and storage services are built elsewhere
/// from a client it hands out.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers Acc Adapter services with the dependency injection container.
    /// Adapter-specific services (ClientManager).
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection ConfigureAccAdapterServices(
        this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Singleton, so one manager is shared by every consumer for the lifetime of the container.
        services.AddSingleton<IClientManager, ClientManager>();

        return services;
    }
}
