/*
 * Runs the connector's adapter, built from its own service registrations, against the running
 * server. Each test calls HostAdapter for a fresh adapter and a new folder, drives IAdapter
 * operations, and checks results through the adapter or the raw client. Ids given to the adapter
 * are compound projectId|urn strings, while the raw client takes the bare urn after the bar. The
 * access token lives in the shared ApsTokenContainer, so a test that changes it must put
 * host-token back.
 */
using System.Net;
using Autodesk.Acc.Client;
using Autodesk.Acc.Client.Entities.Requests;
using Autodesk.DataManagement;
using Autodesk.Vault.Connector.Common.Aps;
using Autodesk.Vault.Connector.Extensibility;
using Autodesk.Vault.Connector.Extensibility.Models;
using Connectivity.Connector.DataAdapter.Acc;
using Connectivity.Connector.DataAdapter.Acc.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Acc.Tests;

[Collection("AccServer")]
public class AdapterJobTests(AccServerFixture server)
{
    /// <summary>
    /// Returns the adapter, a raw client for setup and checks, the project id, and the new folder
    /// as a compound projectId|folderUrn id.
    /// </summary>
    private async Task<(IAdapter Adapter, IClient Client, string ProjectId, string FolderId)> HostAdapter()
    {
        // As the host joins it: settings, the adapter's services, the signed-in token, Init with the hub.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["AccSettings:Host"] = server.Address.Authority,
            ["AccSettings:Env"] = "Stg",
            ["AccSettings:AccDocs:MaxParallelization"] = "2"
        }).Build();
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration);
        services.ConfigureAccAdapterServices().AddTransient<IAdapter, Adapter>();
        // The adapter takes its token from this global container when it sends requests, as the
        // empty-token case in the file test shows.
        ApsTokenContainer.Instance.AccessToken = "host-token";
        var adapter = services.BuildServiceProvider().GetRequiredService<IAdapter>();
        var client = server.CreateClient();
        var (hubId, projectId, folder) = await server.NewFolder(client);
        // Init binds the adapter to the hub given as the repository location; an empty location is
        // refused, as the first test checks.
        await adapter.Init(new Repository { Location = hubId });
        return (adapter, client, projectId, $"{projectId}|{folder.Id}");
    }

    private static string LocalFile(string text)
    {
        var path = Path.GetTempFileName();
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Keys are matched exactly, so this returns null both for a missing property and for a key in
    /// other casing; Properties must not be null.
    /// </summary>
    private static object? Value(Entity entity, string key) => entity.Properties!.FirstOrDefault(p => p.Key == key)?.Value;

    [Fact]
    public async Task Configured_services_give_an_adapter_that_Init_binds_to_the_hub()
    {
        var (adapter, _, _, folderId) = await HostAdapter();

        Assert.Equal("Adsk.ACC", adapter.Type);
        Assert.Equal("Sub", Value(await adapter.CreateFolder(folderId, "Sub"), "FolderName"));
        await Assert.ThrowsAsync<ArgumentException>(() => adapter.Init(new Repository { Location = "" }));
        var unconfigured = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(new ConfigurationBuilder().Build())
            .ConfigureAccAdapterServices().BuildServiceProvider();
        // Without AccSettings the registrations still build, but resolving IClientManager throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => unconfigured.GetRequiredService<IClientManager>());
    }

    [Fact]
    public async Task Files_are_created_with_their_properties_read_back_and_found_by_name()
    {
        var (adapter, client, projectId, folderId) = await HostAdapter();
        await client.CreateCustomAttributeDefinitionAsync(new CreateCustomAttributeDefinitionRequest
        {
            ProjectId = projectId, FolderId = folderId.Split('|')[1], Name = "Phase", Type = "array", ArrayValues = ["Design", "Build"]
        });
        // An empty token makes the definitions lookup fail with AccException; the token is
        // restored at once because ApsTokenContainer is shared by every test in the process.
        ApsTokenContainer.Instance.AccessToken = "";
        await Assert.ThrowsAsync<AccException>(() => ((Adapter)adapter).GetCustomAttributeDefinitionsByNameAsync(projectId, folderId.Split('|')[1]));
        ApsTokenContainer.Instance.AccessToken = "host-token";

        // The custom attribute goes in as phase = design and comes back as Phase = Design, so name
        // and array value are matched to the definition without regard to case; Unknown has no
        // definition and does not appear afterwards.
        var created = await adapter.CreateFile(folderId, new File
        {
            Name = "Spec.txt", DownloadPath = LocalFile("v1"),
            Properties =
            [
                new Property { Key = "phase", Value = "design", Type = "CustomAttribute" },
                new Property { Key = "Unknown", Value = "x", Type = "CustomAttribute" },
                new Property { Key = "PDM_SOURCE_ID", Value = "S-1", Type = "ExtendedProperty" },
                new Property { Key = "PDM_FILE_VERSION", Value = 3, Type = "ExtendedProperty" }
            ]
        });
        Assert.Equal("Design", Value(created, "Phase"));
        Assert.Null(Value(created, "Unknown"));
        // CreateFiles returns the files in the order they were passed.
        var others = await adapter.CreateFiles(folderId, [new File { Name = "a.txt", DownloadPath = LocalFile("a") }, new File { Name = "b.txt", DownloadPath = LocalFile("b") }]);
        Assert.Equal(["a.txt", "b.txt"], others.Select(f => f.Name));

        var master = await adapter.GetFileMaster(created.MasterId!);
        // PDM_TARGET_FILE_VERSION was never sent yet reads 1 for the first version, and the given
        // PDM_FILE_VERSION of 3 is kept apart from it.
        Assert.Equal(("S-1", 3, 1), (Value(master, "PDM_SOURCE_ID"), Value(master, "PDM_FILE_VERSION"), Value(master, "PDM_TARGET_FILE_VERSION")));
        // Both lookups ignore case; FindFileByName is checked by Id and SearchFile by MasterId,
        // and SearchFile returns null when no file matches.
        Assert.Equal(created.Id, (await adapter.FindFileByName(folderId, "SPEC.TXT")).Id);
        Assert.Equal(created.MasterId, (await adapter.SearchFile(folderId, "spec.TXT")).MasterId);
        Assert.Null(await adapter.SearchFile(folderId, "none.txt"));

        // A missing local file gives an AdapterException whose message starts with File not found,
        // while an empty name gives one that wraps the server's 400 response.
        Assert.StartsWith("File not found", (await Assert.ThrowsAsync<AdapterException>(() =>
            adapter.CreateFile(folderId, new File { Name = "gone.txt", DownloadPath = "/nonexistent/gone.txt" }))).Message);
        var unnamed = await Assert.ThrowsAsync<AdapterException>(() => adapter.CreateFile(folderId, new File { Name = "", DownloadPath = LocalFile("x") }));
        Assert.Equal(HttpStatusCode.BadRequest, ((ServiceApiException)unnamed.InnerException!).HttpResponseMessage.StatusCode);
    }

    [Fact]
    public async Task UpdateFile_adds_a_version_with_the_new_content_and_carries_the_metadata()
    {
        var (adapter, client, projectId, folderId) = await HostAdapter();
        // ParentId and the raw client take the bare folder urn, the part after the bar.
        var folderUrn = folderId.Split('|')[1];
        await client.CreateCustomAttributeDefinitionAsync(new CreateCustomAttributeDefinitionRequest
        {
            ProjectId = projectId, FolderId = folderUrn, Name = "Owner", Type = "string"
        });
        var created = await adapter.CreateFile(folderId, new File
        {
            Name = "plan.txt", DownloadPath = LocalFile("v1"), Properties = [new Property { Key = "Owner", Value = "Ann", Type = "CustomAttribute" }]
        });

        // The update is addressed by master id and sends only an extended property, yet Owner from
        // the first version is still present afterwards.
        var updated = await adapter.UpdateFile(created.MasterId!, new File
        {
            Name = "plan.txt", ParentId = folderUrn, DownloadPath = LocalFile("v2"),
            Properties = [new Property { Key = "PDM_SOURCE_ID", Value = "S-2", Type = "ExtendedProperty" }]
        });

        Assert.Equal(created.MasterId, updated.MasterId);
        // The version id ends in ?version=2 because this is the second version of the same
        // lineage.
        Assert.EndsWith("?version=2", updated.Id);
        Assert.Equal("Ann", Value(updated, "Owner"));
        using var http = new HttpClient();
        // Downloading through the signed URL for the new StorageUrn shows the stored content is
        // the v2 upload.
        Assert.Equal("v2", await http.GetStringAsync(await client.GetSignedDownloadUrl(new GetSignedDownloadUrlRequest { StorageUrn = (string)Value(updated, "StorageUrn")! })));
        // PDM_TARGET_FILE_VERSION follows the version number: 1 after creation, 2 after this
        // update.
        Assert.Equal(2, Value(await adapter.GetFileMaster(created.MasterId!), "PDM_TARGET_FILE_VERSION"));
        // A lineage the project does not hold makes UpdateFile throw AdapterException.
        await Assert.ThrowsAsync<AdapterException>(() => adapter.UpdateFile($"{projectId}|urn:adsk.wipprod:dm.lineage:none",
            new File { Name = "plan.txt", ParentId = folderUrn, DownloadPath = LocalFile("v3") }));
    }

    [Fact]
    public async Task Folders_are_created_ensured_listed_read_found_and_given_properties()
    {
        var (adapter, client, projectId, folderId) = await HostAdapter();
        var docs = await adapter.CreateFolder(folderId, "Docs");
        await adapter.CreateFile(folderId, new File { Name = "readme.txt", DownloadPath = LocalFile("r") });

        // EnsureFolderExists returns the existing Docs when asked for docs, so its name match
        // ignores case, and it creates Made because none exists yet.
        Assert.Equal(docs.Id, (await adapter.EnsureFolderExists(folderId, "docs")).Id);
        var made = await adapter.EnsureFolderExists(folderId, "Made");
        // Folder entries carry FolderName and file entries ItemName, so the ?? picks whichever the
        // entry has.
        Assert.Equal(["Docs", "Made", "readme.txt"], (await adapter.GetFolderContents(folderId)).Select(e => Value(e, "FolderName") ?? Value(e, "ItemName")));
        Assert.Equal(["Docs", "Made"], (await adapter.GetFolderContents(folderId, FolderContentType.Folder)).Select(e => Value(e, "FolderName")));
        Assert.Equal(["readme.txt"], (await adapter.GetFolderContents(folderId, FolderContentType.File)).Select(e => Value(e, "ItemName")));
        Assert.Equal("Made", Value(await adapter.GetFolder(made.Id!), "FolderName"));
        // An unknown folder urn makes GetFolder return null rather than throw.
        Assert.Null(await adapter.GetFolder($"{projectId}|urn:adsk.wipprod:fs.folder:co.none"));
        Assert.Equal(made.Id, (await adapter.FindSubfolderByName(folderId, "MADE")).Id);
        Assert.Null(await adapter.FindSubfolderByName(folderId, "Missing"));

        // PDM_FOLDER_PATH is stored in the pdm namespace under folder-path, as the raw batch read
        // below shows.
        await adapter.UpdateFolderProperties(docs.Id!, [
            new Property { Key = "PDM_FOLDER_PATH", Value = "$/Docs", Type = "ExtendedProperty" },
            new Property { Key = "FolderName", Value = "ignored", Type = "System" }]);
        var read = await client.BatchGetExtendedPropertiesAsync(new BatchGetExtendedPropertiesRequest
        {
            ProjectId = projectId, Data = [new ExtendedPropertyQuery { Urn = docs.Id!.Split('|')[1], Namespace = "pdm" }]
        });
        Assert.Equal("$/Docs", (string?)read.Results.Single().ExtendedProperties["pdm"]["folder-path"]);
    }

    [Fact]
    public async Task EnsureFolderExists_reports_a_conflict_it_cannot_resolve()
    {
        var (adapter, client, projectId, folderId) = await HostAdapter();
        var hidden = await adapter.CreateFolder(folderId, "Hidden");
        // The folder is hidden through the raw client; asking EnsureFolderExists for the same name
        // then ends in the server's 409, which the adapter wraps in an AdapterException instead of
        // returning a folder.
        await client.PatchFolder(new PatchFolderRequest { ProjectId = projectId, FolderId = hidden.Id!.Split('|')[1], Hidden = true });

        var error = await Assert.ThrowsAsync<AdapterException>(() => adapter.EnsureFolderExists(folderId, "Hidden"));

        Assert.StartsWith("EnsureFolderExists hit conflict", error.Message);
        Assert.Equal(HttpStatusCode.Conflict, ((ServiceApiException)error.InnerException!).HttpResponseMessage.StatusCode);
    }

    [Fact]
    public async Task Extended_properties_written_plain_or_wrapped_read_back_alike()
    {
        var (adapter, client, projectId, folderId) = await HostAdapter();
        var created = await adapter.CreateFile(folderId, new File { Name = "w.txt", DownloadPath = LocalFile("w") });
        // The properties are written straight to the server, some wrapped as value and type
        // objects and some as plain values, to check that the adapter reads both shapes.
        await client.SetDocumentExtendedPropertiesAsync(new SetDocumentExtendedPropertiesRequest
        {
            ProjectId = projectId, DocumentUrn = created.MasterId!.Split('|')[1],
            Properties = new()
            {
                ["pdm:source-type"] = new { value = "Vault", type = "string" },
                ["pdm:source-id"] = "plain",
                ["pdm:file-version"] = new { value = 4, type = "integer" },
                ["pdm:target-file-version"] = 5
            }
        });

        var master = await adapter.GetFileMaster(created.MasterId);

        // Each pdm: key comes back upper-cased with dashes turned to underscores, e.g.
        // pdm:file-version becomes PDM_FILE_VERSION with the unwrapped value 4.
        Assert.Equal(("Vault", "plain", 4, 5), (Value(master, "PDM_SOURCE_TYPE"), Value(master, "PDM_SOURCE_ID"), Value(master, "PDM_FILE_VERSION"), Value(master, "PDM_TARGET_FILE_VERSION")));
    }
}
