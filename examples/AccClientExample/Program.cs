// Uses the cloud client the way an application does, against the service at the address given
// (default https://127.0.0.1:5001, the server stand-in's).
using System.Text;
using Autodesk.Acc.Client;
using Autodesk.Acc.Client.Entities.Objects;
using Autodesk.Acc.Client.Entities.Requests;
using Autodesk.Acc.Client.Entities.Requests.Documents;
using Autodesk.Acc.Client.Providers;
using Autodesk.Http;
using Autodesk.SDKManager;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

// The first command-line argument, when given, replaces the default address; a string that is not
// an absolute URI makes the Uri constructor throw before anything else runs.
var server = new Uri(args.FirstOrDefault() ?? "https://127.0.0.1:5001");
// The SDK-backed calls read the service address from APS_BASE_ADDRESS.
Environment.SetEnvironmentVariable("APS_BASE_ADDRESS", server.ToString());
// One fixed token serves both as the bearer value of the authentication provider and as the value
// the request signer applies.
const string token = "example-token";

// Builds a separate container on each call, so each client gets its own options; the optional
// callback runs last inside the Options setup and can override any default, as the one-slot client
// at the end does.
IClient CreateClient(Action<Options>? configure = null)
{
    var services = new ServiceCollection();
    services.AddLogging(logging => logging.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Warning));
    services.AddSingleton<IAuthenticationProvider>(new DynamicAuthenticationProvider(() => token));
    services.AddSingleton(new AccEnvironmentConfig(AdskEnvironment.Prd));
    services.Configure<Options>(options =>
    {
        // Host takes the scheme and the authority, which is the host plus its port, from the
        // address, so a server on a non-default port is reached on that port.
        options.RestClientOptions = new RestClientOptions
        {
            Host = new UriFragment { Scheme = server.Scheme, Host = server.Authority },
            Authorization = new AuthorizationOptions { CustomSigner = new AccSigner(_ => token) }
        };
        configure?.Invoke(options);
    });
    services.AddAccClient();
    // GetRequiredService throws if AddAccClient registered no IClient.
    return services.BuildServiceProvider().GetRequiredService<IClient>();
}

using var client = CreateClient();

// Each step uses the result of the one before: the first hub, then its first project, then that
// project's top folders; First throws on an empty list and ends the run.
var hub = (await client.GetHubs(new GetHubsRequest())).First();
Console.WriteLine($"Hub: {hub.Name} ({hub.Id}, {hub.Region})");
var project = (await client.GetProjects(new GetProjectsRequest { HubId = hub.Id })).First();
Console.WriteLine($"Project: {project.Name} ({project.Id})");
var topFolders = await client.GetProjectTopFolders(new GetProjectTopFoldersRequest { HubId = hub.Id, ProjectId = project.Id });
Console.WriteLine("Top folders: " + string.Join(", ", topFolders.Select(f => f.Name)));

// The UTC stamp, as in "Example 142305", gives each run a different folder name unless two runs
// start in the same second; topFolders[0] throws if there is no top folder.
var folder = await client.CreateFolder(new CreateFolderRequest
{
    ProjectId = project.Id, ParentFolderId = topFolders[0].Id, FolderName = $"Example {DateTime.UtcNow:HHmmss}"
});
Console.WriteLine($"Created folder: {folder.Name} under {folder.ParentFolderId}");

// Each upload reserves new storage in the folder and then puts the UTF-8 bytes into it; the
// returned storage id is what an item or a version points at. For "first draft", 11 characters
// give 11 bytes.
async Task<StorageInfo> Upload(string text)
{
    var storage = await client.CreateStorage(new CreateStorageRequest { ProjectId = project.Id, FolderId = folder.Id, FileName = "notes.txt" });
    await client.UploadObject(new UploadObjectRequest { StorageUrn = storage.Id, SourceToUpload = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
    Console.WriteLine($"Uploaded {text.Length} bytes to {storage.BucketKey}/{storage.ObjectKey}");
    return storage;
}

var first = await Upload("first draft");
// The item is made from the first upload, which becomes its first version and its tip.
var item = await client.CreateItem(new CreateItemRequest
{
    ProjectId = project.Id, ParentFolderId = folder.Id, ItemName = "notes.txt", StorageUrn = first.Id
});
Console.WriteLine($"Created item: {item.ItemName} ({item.Id}), tip {item.TipVersionId}");

var second = await Upload("second draft, longer");
// A second storage attached to the same item adds a version on top of the first.
var version = await client.CreateVersion(new CreateVersionRequest
{
    ProjectId = project.Id, ItemId = item.Id!, VersionName = "notes.txt", StorageUrn = second.Id!
});
Console.WriteLine($"Created version {version.VersionNumber}: {version.Id}");

var tip = await client.GetItemTip(new GetItemTipRequest { ProjectId = project.Id, ItemId = item.Id });
// A page limit of one, against the two versions made above, returns one entry per page, so more
// than one page is needed.
var versions = await client.GetVersions(new GetVersionsRequest { ProjectId = project.Id, ItemId = item.Id!, PageLimit = 1 });
Console.WriteLine($"Tip is version {tip.VersionNumber}; first page of versions: {versions.Items.Count}, more pages: {versions.HasNextPage}");

// The signed URL is fetched with a plain HttpClient, without the token, so the printed text is the
// tip's content, the second draft.
var url = await client.GetSignedDownloadUrl(new GetSignedDownloadUrlRequest { StorageUrn = tip.StorageUrn });
using (var http = new HttpClient())
    Console.WriteLine($"Downloaded through the signed URL: \"{await http.GetStringAsync(url)}\"");

var definition = await client.CreateCustomAttributeDefinitionAsync(new CreateCustomAttributeDefinitionRequest
{
    ProjectId = project.Id, FolderId = folder.Id!, Name = "Discipline", Type = "array", ArrayValues = ["Architecture", "Structure"]
});
Console.WriteLine($"Defined custom attribute {definition.Name} ({definition.Id}): {string.Join("/", definition.ArrayValues)}");
// The raw string is converted with the definition before the batch update, and the attribute is
// addressed by the definition's id, not by its name.
await client.BatchUpdateVersionCustomAttributesAsync(new BatchUpdateCustomAttributesRequest
{
    ProjectId = project.Id, VersionId = tip.Id!,
    Attributes = [new CustomAttributeValue { Id = definition.Id, Value = CustomAttributeExtensions.ConvertToAttributeValue("structure", definition) }]
});
var withAttributes = await client.GetVersionsWithCustomAttributesAsync(new BatchGetCustomAttributesRequest { ProjectId = project.Id, Urns = [tip.Id!] });
// Index 0 is the tip, the only URN that was asked for.
Console.WriteLine("Version attributes: " + string.Join(", ", withAttributes[0].CustomAttributes.Select(a => $"{a.Name}={a.Value}")));

// The keys carry the "pdm:" prefix, which the read-back below queries as a namespace; values can
// be strings or numbers.
await client.SetDocumentExtendedPropertiesAsync(new SetDocumentExtendedPropertiesRequest
{
    ProjectId = project.Id, DocumentUrn = item.Id!, Properties = new() { ["pdm:source-id"] = "42", ["pdm:file-version"] = 2 }
});
var extended = await client.BatchGetExtendedPropertiesAsync(new BatchGetExtendedPropertiesRequest
{
    ProjectId = project.Id, Data = [new ExtendedPropertyQuery { Urn = item.Id!, Namespace = "pdm" }]
});
// The indexer throws if the result holds no "pdm" namespace.
Console.WriteLine("Extended properties: " + string.Join(", ", extended.Results[0].ExtendedProperties["pdm"].Select(p => $"{p.Key}={p.Value}")));

// One real URN and one made-up URN: the real one is expected in Results and the other in Errors,
// so both lists are printed.
var documents = await client.BatchGetDocumentsAsync(new BatchGetDocumentsRequest
{
    ProjectId = project.Id, Urns = [item.Id!, "urn:adsk.wipprod:dm.lineage:unknown"]
});
Console.WriteLine("Documents: " + string.Join(", ", documents.Results.Select(d => $"{d.Name} v{d.IncludedVersion?.VersionNumber}"))
    + "; errors: " + string.Join(", ", documents.Errors.Select(e => $"{e.Urn} {e.Code}")));

try
{
    // A folder that does not exist makes the call fail with AccException, which is caught so that
    // the run goes on.
    await client.GetCustomAttributeDefinitionsAsync(new GetCustomAttributeDefinitionsRequest { ProjectId = project.Id, FolderId = "urn:adsk.wipprod:fs.folder:co.unknown" });
}
catch (AccException ex)
{
    Console.WriteLine($"Unknown folder: {ex.Message}");
}

// With one parallel slot and no queue, a second call made while the first is still running has no
// place to wait.
using var oneSlot = CreateClient(options => options.DataManagement = new AccClientSurfaceSettings { MaxParallelization = 1, MaxQueuingActions = 0 });
// ToList starts both calls before either is awaited, so they overlap.
var calls = Enumerable.Range(0, 2).Select(_ => oneSlot.GetHubs(new GetHubsRequest())).ToList();
try
{
    // Awaiting WhenAll rethrows the first failure; only an HttpRequestException is caught here,
    // and any other exception ends the run.
    await Task.WhenAll(calls);
}
catch (HttpRequestException ex)
{
    Console.WriteLine($"Second concurrent call with one slot and no queue: {ex.Message}");
}
