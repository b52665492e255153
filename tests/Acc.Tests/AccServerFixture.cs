/*
 * Starts the ACC server host once on a loopback port chosen at start, points the process's APS
 * settings at it, and builds clients through dependency injection the way an application would.
 * InitializeAsync must finish before CreateClient or NewFolder is called, because Address is only
 * set there. ListLoggerProvider collects log lines so tests can check what was logged.
 */
using AccServer;
using Autodesk.Acc.Client;
using Autodesk.Acc.Client.Entities.Objects;
using Autodesk.Acc.Client.Entities.Requests;
using Autodesk.Acc.Client.Providers;
using Autodesk.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Acc.Tests;

/// <summary>The server stand-in on a free loopback port, and clients built as an application builds them.</summary>
public sealed class AccServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, so the real address is only known after
    /// StartAsync.
    /// </summary>
    private readonly WebApplication _server = AccServerHost.Create(["--urls", "https://127.0.0.1:0"]);

    public Uri Address { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await _server.StartAsync();
        Address = new Uri(AccServerHost.Address(_server));
        // The variable is process-wide, so every ApsConfiguration built after this point targets
        // this server, while one built earlier keeps its default.
        Environment.SetEnvironmentVariable("APS_BASE_ADDRESS", Address.ToString());
    }

    public async Task DisposeAsync() => await _server.StopAsync();

    public IClient CreateClient(Action<Options>? configure = null, string token = "test-token", ILoggerProvider? logs = null)
    {
        var services = new ServiceCollection();
        services.AddLogging(logging =>
        {
            if (logs != null)
                logging.AddProvider(logs);
        });
        // The authentication provider and the signer below both return the same token string, so
        // one parameter governs both ways requests are signed.
        services.AddSingleton<IAuthenticationProvider>(new DynamicAuthenticationProvider(() => token));
        services.AddSingleton(new AccEnvironmentConfig(AdskEnvironment.Prd));
        services.Configure<Options>(options =>
        {
            options.RestClientOptions = new RestClientOptions
            {
                Host = new UriFragment { Scheme = "https", Host = Address.Authority },
                Authorization = new AuthorizationOptions { CustomSigner = new AccSigner(_ => token) }
            };
            // The caller's configure runs after these defaults, so it can replace any of them.
            configure?.Invoke(options);
        });
        services.AddAccClient();
        return services.BuildServiceProvider().GetRequiredService<IClient>();
    }

    /// <summary>The seeded hub and project, and a new folder under the first top folder.</summary>
    public async Task<(string HubId, string ProjectId, FolderInfo Folder)> NewFolder(IClient client)
    {
        // Single throws unless the server holds exactly one hub, and likewise exactly one project
        // below.
        var hub = (await client.GetHubs(new GetHubsRequest())).Single();
        var project = (await client.GetProjects(new GetProjectsRequest { HubId = hub.Id })).Single();
        var top = await client.GetProjectTopFolders(new GetProjectTopFoldersRequest { HubId = hub.Id, ProjectId = project.Id });
        // A GUID in "N" form (32 hex digits, no dashes) keeps folders made by different tests
        // apart on the shared server.
        var folder = await client.CreateFolder(new CreateFolderRequest { ProjectId = project.Id, ParentFolderId = top[0].Id, FolderName = Guid.NewGuid().ToString("N") });
        return (hub.Id!, project.Id!, folder);
    }
}

/// <summary>
/// Test classes marked with this collection share one fixture instance, so the server starts once,
/// and xUnit does not run those classes in parallel with each other.
/// </summary>
[CollectionDefinition("AccServer")]
public class AccServerCollection : ICollectionFixture<AccServerFixture>
{
}

/// <summary>Keeps what is logged, for the tests that look at it.</summary>
public sealed class ListLoggerProvider : ILoggerProvider, ILogger
{
    public List<(LogLevel Level, string Message)> Entries { get; } = new();

    /// <summary>
    /// Every category gets this same instance, so all loggers write into one list.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => this;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // The lock is needed because requests running at the same time may log from several
        // threads.
        lock (Entries)
            Entries.Add((logLevel, formatter(state, exception)));
    }

    public void Dispose()
    {
    }
}
