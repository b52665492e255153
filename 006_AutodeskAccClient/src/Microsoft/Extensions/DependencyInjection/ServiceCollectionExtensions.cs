/*
 * Registers the ACC client for dependency injection. It adds the rest client services, a singleton
 * ClientFactory for IClientFactory, and an OAuth2 IClient whose defaults come from
 * GetDefaultOptions.
 */
using System.Collections.Concurrent;
using Autodesk.Forge.Core;
using Autodesk.Http;
using Autodesk.Http.DevPortal;
using Autodesk.SDKManager;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Bulkhead;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
///     Service collection extension methods for ACC client
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    ///     AddAccClient extension method
    /// </summary>
    /// <param name="services">Service Collection</param>
    /// <returns></returns>
    public static IServiceCollection AddAccClient(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddRestClient();
        // TryAddSingleton keeps any IClientFactory that was registered before this call.
        services.TryAddSingleton<Autodesk.Acc.Client.IClientFactory, Autodesk.Acc.Client.ClientFactory>();
        return services.AddOAuth2ClientWithDefaults<Autodesk.Acc.Client.IClient, Autodesk.Acc.Client.IClientFactory>(
            GetDefaultOptions);
    }

    /// <summary>
    /// Reads CurrentValue of the ACC Options monitor each time it is called and maps it through
    /// AccFluentDevPortalClientDefaults.Build, which throws if Options.AccDocs is null.
    /// </summary>
    private static ClientDefaultsOptions GetDefaultOptions(IServiceProvider sp)
    {
        var accOptions = sp.GetRequiredService<IOptionsMonitor<Autodesk.Acc.Client.Options>>().CurrentValue;
        ArgumentNullException.ThrowIfNull(accOptions);
        return Autodesk.Acc.Client.AccFluentDevPortalClientDefaults.Build(accOptions);
    }
}
