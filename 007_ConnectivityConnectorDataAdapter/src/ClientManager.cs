/*
 * Hands out one ACC client per URN, building each lazily and caching it in a concurrent dictionary
 * held by the manager. The constructor reads the AccSettings section once, picking the staging or
 * production environment and requiring an API host; every client built afterwards reuses those
 * values. Each client gets its own service collection with a token lookup against the shared token
 * container, rate-limit options and two extra pipeline handlers, while logging comes from the
 * process-level provider.
 */
using Autodesk.Acc.Client;
using Autodesk.Acc.Client.Providers;
using Autodesk.Http;
using Autodesk.SDKManager;
using Autodesk.Vault.Connector.Common.Aps;
using Connectivity.Connector.DataAdapter.Acc.Utils;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;

namespace Connectivity.Connector.DataAdapter.Acc;

/// <summary>
/// Manages ACC clients scoped per fileUrn (one client per item URN).
/// </summary>
public class ClientManager : IClientManager
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ConcurrentDictionary<string, IClient> _clients;
    private readonly AdskEnvironment _environment;
    private readonly string _apiHost;
    private readonly IConfigurationSection _accSettings;

    /// <summary>
    /// Initialises the client manager.
    /// </summary>
    /// <param name="serviceProvider">The process-level service provider used to resolve
    /// singleton services such as <see cref="ILoggerFactory"/>.</param>
    /// <param name="configuration">Application configuration, used to read <c>AccSettings:Env</c>.</param>
    public ClientManager(IServiceProvider serviceProvider, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        ArgumentNullException.ThrowIfNull(configuration);

        _serviceProvider = serviceProvider;
        _clients = new ConcurrentDictionary<string, IClient>();
        _accSettings = configuration.GetSection("AccSettings");

        // A missing Env value falls back to production, and any value other than the two staging
        // names (compared case-insensitively) also selects production.
        var envValue = _accSettings["Env"] ?? Constants.EnvironmentNames.Production;
        _environment = envValue.Equals(Constants.EnvironmentNames.Staging, StringComparison.OrdinalIgnoreCase)
                    || envValue.Equals(Constants.EnvironmentNames.StagingLong, StringComparison.OrdinalIgnoreCase)
            ? AdskEnvironment.Stg
            : AdskEnvironment.Prd;

        // A missing Host throws here at construction, so bad configuration fails before any client
        // is requested.
        _apiHost = _accSettings["Host"]
            ?? throw new InvalidOperationException("AccSettings:Host is not configured in appsettings.json.");
    }

    ///<inheritdoc />
    public IClient GetClient(string urn)
    {
        ArgumentException.ThrowIfNullOrEmpty(urn);

        // Under a race GetOrAdd can run BuildClient more than once for the same URN, but only one
        // instance is stored and returned to all callers.
        return _clients.GetOrAdd(urn, _ => BuildClient());
    }

    /// <summary>
    /// Builds a new <see cref="IClient"/> instance configured for the ACC environment
    /// and the current token container.
    /// </summary>
    private IClient BuildClient()
    {
        // The token is read through a delegate on each use, so a refreshed token in the shared
        // container reaches already cached clients without rebuilding them.
        var authProvider = new DynamicAuthenticationProvider(() =>
            ApsTokenContainer.Instance.AccessToken);

        var services = new ServiceCollection();
        services.AddSingleton<IAuthenticationProvider>(authProvider);
        services.AddSingleton(new AccEnvironmentConfig(_environment));

        var loggerFactory = _serviceProvider.GetRequiredService<ILoggerFactory>();

        services.Configure<Options>(options =>
        {
            AccRateLimitConfiguration.ApplySurfaces(_accSettings, options);
            // Read after ApplySurfaces so the bulkhead below uses the configured AccDocs limits.
            var fluent = options.AccDocs;
            
            options.RestClientOptions = new RestClientOptions
            {
                Authorization = new AuthorizationOptions
                {
                    CustomSigner = new AccSigner(_ => ApsTokenContainer.Instance.AccessToken, null)
                },
                Host = new UriFragment { Scheme = Constants.Protocols.Https, Host = _apiHost }
            };

            // The bulkhead sits after the request-info handler and the 429 logger sits just before
            // the HTTP handler, the last step before the request is sent.
            options.RestClientOptions.PipelineModifiers.Add(
                (pipeline, serviceProvider) =>
                {
                    var fluentLogger = loggerFactory.CreateLogger<AccFluentBulkheadHandler>();
                    pipeline.AddHandlerAfter<Autodesk.Http.Pipeline.RequestInfoHandler>(
                        new AccFluentBulkheadHandler(
                            fluent.MaxParallelization,
                            fluent.MaxQueuingActions,
                            fluentLogger));

                    var responseLogger = loggerFactory.CreateLogger(typeof(AccAps429ResponseLoggingHandler).FullName!);
                    pipeline.AddHandlerBefore<Autodesk.Http.Pipeline.HttpHandler>(
                        new AccAps429ResponseLoggingHandler(responseLogger));
                });
        });
        // Registers the process-level logger factory so the client's internal services log through
        // the same factory.
        services.AddSingleton(loggerFactory);
        services.AddAccClient();

        // Each call builds a separate provider, so clients share no singletons from this
        // collection.
        return services.BuildServiceProvider().GetRequiredService<IClient>();
    }
}
