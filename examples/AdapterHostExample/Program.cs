// Does the sync host's part for the cloud adapter, against the service at the address given
// (default https://127.0.0.1:5001, the server stand-in's): configuration, logging, the adapter's
// services, the signed-in user's token, the adapter from the container and Init; then each file
// and folder operation, printed.
using Autodesk.Acc.Client;
using Autodesk.Acc.Client.Entities.Requests;
using Autodesk.Acc.Client.Providers;
using Autodesk.Http;
using Autodesk.SDKManager;
using Autodesk.Vault.Connector.Common.Aps;
using Autodesk.Vault.Connector.Extensibility;
using Autodesk.Vault.Connector.Extensibility.Models;
using Connectivity.Connector.DataAdapter.Acc;
using Connectivity.Connector.DataAdapter.Acc.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

var server = new Uri(args.FirstOrDefault() ?? "https://127.0.0.1:5001");
// The variable is set before any client or adapter is built.
Environment.SetEnvironmentVariable("APS_BASE_ADDRESS", server.ToString());
// This token feeds the discovery client below and, through ApsTokenContainer, the adapter.
const string token = "host-user-token";

// Discovery, as in the client example: the hub, the project and a top folder.
var clientServices = new ServiceCollection().AddLogging();
clientServices.AddSingleton<IAuthenticationProvider>(new DynamicAuthenticationProvider(() => token));
clientServices.AddSingleton(new AccEnvironmentConfig(AdskEnvironment.Prd));
clientServices.Configure<Options>(o => o.RestClientOptions = new RestClientOptions
{
    Host = new UriFragment { Scheme = server.Scheme, Host = server.Authority },
    Authorization = new AuthorizationOptions { CustomSigner = new AccSigner(_ => token) }
});
// This container serves only discovery and the direct client checks; the adapter gets its own
// container further down.
using var client = clientServices.AddAccClient().BuildServiceProvider().GetRequiredService<IClient>();
var hub = (await client.GetHubs(new GetHubsRequest())).First();
var project = (await client.GetProjects(new GetProjectsRequest { HubId = hub.Id })).First();
// First throws if the hub list, its projects or the project's top folders come back empty.
var top = (await client.GetProjectTopFolders(new GetProjectTopFoldersRequest { HubId = hub.Id, ProjectId = project.Id })).First();

// The host's part.
var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
{
    ["AccSettings:Host"] = server.Authority,
    ["AccSettings:Env"] = "Prd",
    ["AccSettings:Oss:MaxParallelization"] = "2"
}).Build();
var services = new ServiceCollection();
services.AddLogging(logging => logging.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Warning));
services.AddSingleton<IConfiguration>(configuration);
services.ConfigureAccAdapterServices();
services.AddTransient<IAdapter, Adapter>();
// The token goes into the process-wide container before the adapter is resolved and initialised.
ApsTokenContainer.Instance.AccessToken = token;
// IAdapter is registered as transient, so each resolve gives a new Adapter; this one is kept for
// the whole run.
var adapter = services.BuildServiceProvider().GetRequiredService<IAdapter>();
await adapter.Init(new Repository { Location = hub.Id });
Console.WriteLine($"Adapter {adapter.Type} ready for hub {hub.Name}");

// Shows Id, or MasterId when Id is null, followed by the properties; a null entity prints
// "(null)".
string Show(Entity? e) => e is null ? "(null)"
    : $"{e.Id ?? e.MasterId} [{string.Join(", ", (e.Properties ?? []).Select(p => $"{p.Key}={p.Value}"))}]";
string LocalFile(string name, string text)
{
    // A new GUID prefix keeps each temporary file apart, so the two spec.txt files do not
    // overwrite each other.
    var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "-" + name);
    System.IO.File.WriteAllText(path, text);
    return path;
}

// Adapter folder ids join the project id and the folder URN with '|'; the split further down takes
// the URN back out for direct client calls.
var topId = $"{project.Id}|{top.Id}";
var name = $"Sync {DateTime.UtcNow:HHmmss}";
var folder = await adapter.CreateFolder(topId, name);
Console.WriteLine("CreateFolder: " + Show(folder));
Console.WriteLine("EnsureFolderExists (existing): " + Show(await adapter.EnsureFolderExists(topId, name)));
// The second call passes the composite id returned by CreateFolder as the parent of a new
// "Details" subfolder.
Console.WriteLine("EnsureFolderExists (new): " + Show(await adapter.EnsureFolderExists(folder.Id!, "Details")));

var folderUrn = folder.Id!.Split('|')[1];
// Defines "Discipline" on the new folder directly through the client, so the file's Discipline
// property has a definition; "Undefined" has none.
await client.CreateCustomAttributeDefinitionAsync(new CreateCustomAttributeDefinitionRequest
{
    ProjectId = project.Id!, FolderId = folderUrn, Name = "Discipline", Type = "array", ArrayValues = ["Architecture", "Structure"]
});
// Each property's Type marks it as a custom attribute or an extended property; the uploaded
// content comes from DownloadPath.
var spec = await adapter.CreateFile(folder.Id, new File
{
    Name = "spec.txt", DownloadPath = LocalFile("spec.txt", "specification v1"),
    Properties =
    [
        new Property { Key = "Discipline", Value = "structure", Type = "CustomAttribute" },
        new Property { Key = "Undefined", Value = "skipped", Type = "CustomAttribute" },
        new Property { Key = "PDM_SOURCE_TYPE", Value = "Vault", Type = "ExtendedProperty" },
        new Property { Key = "PDM_SOURCE_ID", Value = "1234", Type = "ExtendedProperty" },
        new Property { Key = "PDM_FILE_VERSION", Value = 1, Type = "ExtendedProperty" }
    ]
});
Console.WriteLine("CreateFile: " + Show(spec));
var more = await adapter.CreateFiles(folder.Id, [
    new File { Name = "a.txt", DownloadPath = LocalFile("a.txt", "a") },
    new File { Name = "b.txt", DownloadPath = LocalFile("b.txt", "b") }]);
Console.WriteLine("CreateFiles: " + string.Join("; ", more.Select(f => f.Name + " " + f.MasterId)));
Console.WriteLine("GetFileMaster: " + Show(await adapter.GetFileMaster(spec.MasterId!)));
// These lookups use other casing than "spec.txt" to show how name matching treats case, as
// FindSubfolderByName does below with "DETAILS".
Console.WriteLine("FindFileByName (SPEC.TXT): " + Show(await adapter.FindFileByName(folder.Id, "SPEC.TXT")));
Console.WriteLine("SearchFile (Spec.Txt): " + Show(await adapter.SearchFile(folder.Id, "Spec.Txt")));

// The update is addressed by MasterId; ParentId takes the bare folder URN, not the composite id,
// and the local file holds the second text.
var updated = await adapter.UpdateFile(spec.MasterId!, new File
{
    Name = "spec.txt", ParentId = folderUrn, DownloadPath = LocalFile("spec.txt", "specification v2"),
    Properties = [new Property { Key = "PDM_SOURCE_ID", Value = "1234", Type = "ExtendedProperty" }]
});
Console.WriteLine("UpdateFile: " + Show(updated));
// First throws if the updated file has no StorageUrn property.
var storageUrn = (string)updated.Properties!.First(p => p.Key == "StorageUrn").Value!;
using (var http = new HttpClient())
    Console.WriteLine("  content now: " + await http.GetStringAsync(await client.GetSignedDownloadUrl(new GetSignedDownloadUrlRequest { StorageUrn = storageUrn })));
Console.WriteLine("  master now: " + Show(await adapter.GetFileMaster(spec.MasterId!)));

foreach (var type in new[] { FolderContentType.All, FolderContentType.Folder, FolderContentType.File })
    Console.WriteLine($"GetFolderContents {type}: " + string.Join(", ", (await adapter.GetFolderContents(folder.Id, type)).Select(e => e.Properties![0].Value)));
Console.WriteLine("GetFolder: " + Show(await adapter.GetFolder(folder.Id)));
Console.WriteLine("GetFolder (unknown): " + Show(await adapter.GetFolder($"{project.Id}|urn:adsk.wipprod:fs.folder:co.unknown")));
Console.WriteLine("FindSubfolderByName: " + Show(await adapter.FindSubfolderByName(folder.Id, "DETAILS")));

await adapter.UpdateFolderProperties(folder.Id, [
    new Property { Key = "PDM_SOURCE_TYPE", Value = "Vault", Type = "ExtendedProperty" },
    new Property { Key = "PDM_FOLDER_PATH", Value = "$/Designs", Type = "ExtendedProperty" }]);
// Reads the folder's properties back through the client under the "pdm" namespace, using the bare
// folder URN.
var folderProperties = await client.BatchGetExtendedPropertiesAsync(new BatchGetExtendedPropertiesRequest
{
    ProjectId = project.Id!, Data = [new ExtendedPropertyQuery { Urn = folderUrn, Namespace = "pdm" }]
});
Console.WriteLine("UpdateFolderProperties, read back: " + string.Join(", ", folderProperties.Results[0].ExtendedProperties["pdm"].Select(p => $"{p.Key}={p.Value}")));

// One file has an empty name and one has a missing local path; only AdapterException is caught, so
// any other failure ends the run.
foreach (var bad in new[] { new File { Name = "", DownloadPath = LocalFile("x.txt", "x") }, new File { Name = "gone.txt", DownloadPath = "/nonexistent/gone.txt" } })
{
    try
    {
        await adapter.CreateFile(folder.Id, bad);
    }
    catch (AdapterException ex)
    {
        Console.WriteLine($"CreateFile '{bad.Name}': {ex.Message}");
    }
}
