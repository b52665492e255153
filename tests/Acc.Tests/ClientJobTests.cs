/*
 * Integration tests that drive a real client against the local server shared by the "AccServer"
 * fixture. Each test builds its own client from the fixture and, usually through NewItem, a fresh
 * folder holding one uploaded item, so tests do not see each other's content. NewItem chains the
 * fixture's NewFolder, Upload (create storage, then fill it) and CreateItem, so every item starts
 * with version 1 pointing at uploaded bytes. The tests then cover hubs, projects, folders, items,
 * versions, signed downloads, custom attributes, extended properties, batch reads and error
 * reporting. One test starts a second server host and points the client at it by swapping the
 * APS_BASE_ADDRESS environment variable around client creation.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Autodesk.Acc.Client;
using Autodesk.Acc.Client.Entities.Objects;
using Autodesk.Acc.Client.Entities.Requests;
using Autodesk.Acc.Client.Entities.Requests.Documents;
using Autodesk.Acc.Client.Entities.Requests.Folders;
using Autodesk.DataManagement;
using Autodesk.DataManagement.Model;

namespace Acc.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another and gives them the same fixture
/// instance, so the environment-variable swap below cannot race another test in this collection.
/// </summary>
[Collection("AccServer")]
public class ClientJobTests(AccServerFixture server)
{
    /// <summary>
    /// Storage must exist and hold content before CreateItem refers to its URN, so the steps run
    /// strictly in this order; the returned storage is the one the item's first version points at.
    /// </summary>
    private async Task<(string ProjectId, FolderInfo Folder, ItemInfo Item, StorageInfo Storage)> NewItem(IClient client, string text = "first")
    {
        var (_, projectId, folder) = await server.NewFolder(client);
        var storage = await Upload(client, projectId, folder.Id!, text);
        var item = await client.CreateItem(new CreateItemRequest { ProjectId = projectId, ParentFolderId = folder.Id, ItemName = "plan.txt", StorageUrn = storage.Id });
        return (projectId, folder, item, storage);
    }

    /// <summary>
    /// The storage is created in the target folder and then filled with the UTF-8 bytes of text;
    /// its Id is the URN later used by items and versions.
    /// </summary>
    private static async Task<StorageInfo> Upload(IClient client, string projectId, string folderId, string text)
    {
        var storage = await client.CreateStorage(new CreateStorageRequest { ProjectId = projectId, FolderId = folderId, FileName = "plan.txt" });
        await client.UploadObject(new UploadObjectRequest { StorageUrn = storage.Id, SourceToUpload = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
        return storage;
    }

    [Fact]
    public async Task AddAccClient_builds_a_client_whose_signer_and_provider_authorize_its_calls()
    {
        using var client = server.CreateClient();
        Assert.Single(await client.GetHubs(new GetHubsRequest()));

        // An empty token gives a client that sends calls without valid authorization, so both call
        // paths below are expected to be rejected.
        using var unsigned = server.CreateClient(token: "");
        // Calls on the SDK path surface as ServiceApiException with the raw response attached,
        // while the REST path below raises AccException carrying the status and the server's error
        // code.
        var sdk = await Assert.ThrowsAsync<ServiceApiException>(() => unsigned.GetHubs(new GetHubsRequest()));
        Assert.Equal(HttpStatusCode.Unauthorized, sdk.HttpResponseMessage.StatusCode);
        var rest = await Assert.ThrowsAsync<AccException>(() => unsigned.BatchGetFoldersAsync(new BatchGetFoldersRequest { ProjectId = "p" }));
        Assert.Equal(HttpStatusCode.Unauthorized, rest.StatusCode);
        Assert.Equal("AUTH-001", rest.ErrorCode);
    }

    [Fact]
    public async Task Hubs_and_projects_are_listed_and_read()
    {
        using var client = server.CreateClient();
        // Single holds because the fixture's seed has exactly one hub with one project; the
        // region, name and top folder names checked next also come from that seed.
        var hub = (await client.GetHubs(new GetHubsRequest())).Single();
        var project = (await client.GetProjects(new GetProjectsRequest { HubId = hub.Id })).Single();

        Assert.Equal("US", (await client.GetHub(new GetHubRequest { HubId = hub.Id })).Region);
        Assert.Equal("Riverside Tower", (await client.GetProject(new GetProjectRequest { HubId = hub.Id, ProjectId = project.Id })).Name);
        Assert.Equal(["Project Files", "Plans"], (await client.GetProjectTopFolders(new GetProjectTopFoldersRequest { HubId = hub.Id, ProjectId = project.Id })).Select(f => f.Name));
    }

    [Fact]
    public async Task Projects_are_listed_across_every_page()
    {
        // A seed file with one hub and 201 projects is written so that listing cannot finish in
        // one small page.
        var seed = Path.GetTempFileName();
        var projects = Enumerable.Range(0, 201).Select(i => new JsonObject { ["id"] = $"b.p{i}", ["name"] = $"P{i}", ["topFolders"] = new JsonArray() });
        System.IO.File.WriteAllText(seed, new JsonObject { ["hubs"] = new JsonArray(new JsonObject
        {
            ["id"] = "b.h", ["name"] = "Large", ["projects"] = new JsonArray(projects.ToArray())
        }) }.ToJsonString());
        // Port 0 lets the host pick a free port; Address reads the bound address back after start.
        var large = AccServer.AccServerHost.Create(["--urls", "https://127.0.0.1:0", "--Seed", seed]);
        await large.StartAsync();
        try
        {
            // The client reads its base address when it is created, so the variable points at the
            // large host only for CreateClient and is set back at once to the shared server's
            // address for the other tests.
            Environment.SetEnvironmentVariable("APS_BASE_ADDRESS", AccServer.AccServerHost.Address(large));
            using var client = server.CreateClient();
            Environment.SetEnvironmentVariable("APS_BASE_ADDRESS", server.Address.ToString());

            // Counting distinct ids as 201 checks that every page was fetched and that no page was
            // returned twice.
            Assert.Equal(201, (await client.GetProjects(new GetProjectsRequest { HubId = "b.h" })).Select(p => p.Id).Distinct().Count());
        }
        finally
        {
            // Stopping in finally frees the extra host even when an assertion fails.
            await large.StopAsync();
        }
    }

    [Fact]
    public async Task Folders_are_created_read_patched_listed_by_page_and_filter_and_searched()
    {
        using var client = server.CreateClient();
        // The parent already holds the item "plan.txt"; the child folder added next gives it one
        // folder and one item.
        var (projectId, parent, item, _) = await NewItem(client);
        var child = await client.CreateFolder(new CreateFolderRequest { ProjectId = projectId, ParentFolderId = parent.Id, FolderName = "Sheets" });

        Assert.Equal(parent.Id, (await client.GetFolderParent(new GetFolderParentRequest { ProjectId = projectId, FolderId = child.Id })).Id);
        var patched = await client.PatchFolder(new PatchFolderRequest { ProjectId = projectId, FolderId = child.Id, Name = "Drawings" });
        Assert.Equal("Drawings", (await client.GetFolder(new GetFolderRequest { ProjectId = projectId, FolderId = child.Id })).Name);
        // Renaming leaves Hidden at its default false.
        Assert.False(patched.Hidden);

        // With a page limit of 1, the first page holds only the folder, so folders are listed
        // before items, and HasNextPage is true because the item is still unread.
        var firstPage = await client.GetFolderContents(new GetFolderContentsRequest { ProjectId = projectId, FolderId = parent.Id, PageLimit = 1 });
        Assert.Equal(["Drawings"], firstPage.Folders.Select(f => f.Name));
        Assert.True(firstPage.HasNextPage);
        // Filtering on items drops the folder, so the single item fits on one page and HasNextPage
        // is false.
        var onlyItems = await client.GetFolderContents(new GetFolderContentsRequest { ProjectId = projectId, FolderId = parent.Id, FilterType = [FilterType.Items] });
        Assert.Equal([item.Id], onlyItems.Items.Select(i => i.Id));
        Assert.Empty(onlyItems.Folders);
        Assert.False(onlyItems.HasNextPage);

        // Searching for "PLAN.TXT" finds the item named "plan.txt", so the display-name match
        // ignores case; the result carries both the item and its tip version.
        var found = await client.SearchFolderContents(new SearchFolderContentsRequest
        {
            ProjectId = projectId, FolderId = parent.Id, FilterFieldName = "attributes.displayName", FilterValue = ["PLAN.TXT"]
        });
        Assert.Equal(item.TipVersionId, found.Versions.Single().Id);
        Assert.Equal(item.Id, found.Items.Single().Id);

        // The later patch only renames, yet Hidden stays true, so a patch leaves fields it does
        // not set unchanged.
        await client.PatchFolder(new PatchFolderRequest { ProjectId = projectId, FolderId = child.Id, Hidden = true });
        Assert.True((await client.PatchFolder(new PatchFolderRequest { ProjectId = projectId, FolderId = child.Id, Name = "Old drawings" })).Hidden);
    }

    [Fact]
    public async Task Items_are_created_with_content_read_renamed_and_know_their_tip_and_parent()
    {
        using var client = server.CreateClient();
        var (projectId, folder, item, storage) = await NewItem(client);

        Assert.Equal(folder.Id, item.ParentFolderId);
        // The first version id ends in "?version=1".
        Assert.EndsWith("?version=1", item.TipVersionId);
        await client.PatchItem(new PatchItemRequest { ProjectId = projectId, ItemId = item.Id, ItemName = "renamed.txt" });
        Assert.Equal("renamed.txt", (await client.GetItem(new GetItemRequest { ProjectId = projectId, ItemId = item.Id })).ItemName);
        var tip = await client.GetItemTip(new GetItemTipRequest { ProjectId = projectId, ItemId = item.Id });
        // The tip version is the item's first version and points at the storage uploaded in
        // NewItem.
        Assert.Equal((item.TipVersionId, storage.Id, item.Id), (tip.Id, tip.StorageUrn, tip.ItemId));
        Assert.Equal(folder.Id, (await client.GetItemParentFolder(new GetItemParentFolderRequest { ProjectId = projectId, ItemId = item.Id })).Id);
    }

    [Fact]
    public async Task Versions_are_created_listed_by_page_read_and_renamed()
    {
        using var client = server.CreateClient();
        var (projectId, folder, item, _) = await NewItem(client);
        // A second upload with other text gives a separate storage for the new version.
        var storage = await Upload(client, projectId, folder.Id!, "second");

        var created = await client.CreateVersion(new CreateVersionRequest { ProjectId = projectId, ItemId = item.Id!, VersionName = "plan.txt", StorageUrn = storage.Id! });
        // The new version is number 2 of the same item and points at the second storage.
        Assert.Equal((2, item.Id, storage.Id), (created.VersionNumber, created.ItemId, created.StorageUrn));
        // Page 0 with limit 1 returns the newest version first; page 1 then returns the original
        // version and reports no further page, so page numbers start at zero.
        var page = await client.GetVersions(new GetVersionsRequest { ProjectId = projectId, ItemId = item.Id!, PageLimit = 1 });
        Assert.Equal([created.Id], page.Items.Select(v => v.Id));
        Assert.True(page.HasNextPage);
        var next = await client.GetVersions(new GetVersionsRequest { ProjectId = projectId, ItemId = item.Id!, PageLimit = 1, PageNumber = 1 });
        Assert.Equal([item.TipVersionId], next.Items.Select(v => v.Id));
        Assert.False(next.HasNextPage);
        await client.PatchVersion(new PatchVersionRequest { ProjectId = projectId, VersionId = created.Id!, VersionName = "final.txt" });
        Assert.Equal("final.txt", (await client.GetVersion(new GetVersionRequest { ProjectId = projectId, VersionId = created.Id! })).VersionName);
    }

    [Fact]
    public async Task Uploaded_content_comes_back_through_the_signed_download_url()
    {
        using var client = server.CreateClient();
        var (_, _, _, storage) = await NewItem(client, "content of the plan");

        // The signed URL is read below with a plain HttpClient that sends no token, so the URL
        // alone must grant access to the uploaded bytes.
        var url = await client.GetSignedDownloadUrl(new GetSignedDownloadUrlRequest { StorageUrn = storage.Id });

        using var http = new HttpClient();
        Assert.Equal("content of the plan", await http.GetStringAsync(url));
        // Uploading to a storage URN that CreateStorage did not return, here "urn:other", ends in
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.UploadObject(new UploadObjectRequest { StorageUrn = "urn:other", SourceToUpload = new MemoryStream() }));
    }

    [Fact]
    public async Task Custom_attributes_are_defined_read_set_and_read_back_per_version()
    {
        using var client = server.CreateClient();
        var (projectId, folder, item, _) = await NewItem(client);

        // Two definitions are made on the folder: a list type limited to two options and a date
        // type with no options.
        var status = await client.CreateCustomAttributeDefinitionAsync(new CreateCustomAttributeDefinitionRequest
        {
            ProjectId = projectId, FolderId = folder.Id!, Name = "Status", Type = "array", ArrayValues = ["Open", "Closed"]
        });
        var due = await client.CreateCustomAttributeDefinitionAsync(new CreateCustomAttributeDefinitionRequest
        {
            ProjectId = projectId, FolderId = folder.Id!, Name = "Due", Type = "date", ArrayValues = []
        });
        // A limit of 1 returns one definition while the pagination total still counts both.
        var definitions = await client.GetCustomAttributeDefinitionsAsync(new GetCustomAttributeDefinitionsRequest { ProjectId = projectId, FolderId = folder.Id!, Limit = 1 });
        Assert.Equal((1, 2), (definitions.Results.Count, definitions.Pagination!.TotalResults));

        // Values are converted against their definitions before sending: "open" becomes the option
        // "Open" and the UTC date becomes an ISO string with milliseconds and a trailing Z.
        var updated = await client.BatchUpdateVersionCustomAttributesAsync(new BatchUpdateCustomAttributesRequest
        {
            ProjectId = projectId, VersionId = item.TipVersionId!,
            Attributes =
            [
                new CustomAttributeValue { Id = status.Id, Value = CustomAttributeExtensions.ConvertToAttributeValue("open", status) },
                new CustomAttributeValue { Id = due.Id, Value = CustomAttributeExtensions.ConvertToAttributeValue(new DateTime(2027, 1, 2, 3, 4, 5, DateTimeKind.Utc), due) }
            ]
        });
        Assert.Equal(2, updated.Count);
        var read = await client.GetVersionsWithCustomAttributesAsync(new BatchGetCustomAttributesRequest { ProjectId = projectId, Urns = [item.TipVersionId!] });
        // Reading the tip version back returns both attributes, in definition order, in their
        // converted form.
        Assert.Equal(["Status=Open", "Due=2027-01-02T03:04:05.000Z"], read.Single().CustomAttributes.Select(a => $"{a.Name}={a.Value}"));
    }

    [Fact]
    public async Task Extended_properties_are_set_and_batch_read_and_documents_and_folders_batch_got()
    {
        using var client = server.CreateClient();
        var (projectId, folder, item, _) = await NewItem(client);

        // The document and folder properties share the "pdm" namespace, so one batch read below
        // can ask for both by that namespace.
        await client.SetDocumentExtendedPropertiesAsync(new SetDocumentExtendedPropertiesRequest { ProjectId = projectId, DocumentUrn = item.Id!, Properties = new() { ["pdm:source-id"] = "7" } });
        await client.SetFolderExtendedPropertiesAsync(new SetFolderExtendedPropertiesRequest { ProjectId = projectId, FolderUrn = folder.Id!, Properties = new() { ["pdm:folder-path"] = "$/Plans" } });
        // The third URN names nothing, so the batch answers the two real URNs in Results and
        // reports the missing one in Errors rather than failing the whole call.
        var properties = await client.BatchGetExtendedPropertiesAsync(new BatchGetExtendedPropertiesRequest
        {
            ProjectId = projectId,
            Data = [new() { Urn = item.Id!, Namespace = "pdm" }, new() { Urn = folder.Id!, Namespace = "pdm" }, new() { Urn = "urn:missing", Namespace = "pdm" }]
        });
        // Results keep request order: the document's value first, then the folder's.
        Assert.Equal(["7", "$/Plans"], properties.Results.Select(r => (string?)r.ExtendedProperties["pdm"].Values.First()));
        Assert.Equal("ERR_RESOURCE_NOT_EXIST", properties.Errors.Single().Code);

        // The batch document read returns the tip version URN and the included version 1 for the
        // real item, and lists the unknown URN as an error.
        var documents = await client.BatchGetDocumentsAsync(new BatchGetDocumentsRequest { ProjectId = projectId, Urns = [item.Id!, "urn:missing"] });
        Assert.Equal((item.TipVersionId, 1), (documents.Results.Single().TipVersionUrn, documents.Results.Single().IncludedVersion!.VersionNumber));
        Assert.Equal("urn:missing", documents.Errors.Single().Urn);
        var folders = await client.BatchGetFoldersAsync(new BatchGetFoldersRequest { ProjectId = projectId, Urns = [folder.Id!] });
        // The batch folder read reports the same parent as the folder info returned when the
        // folder was created.
        Assert.Equal(folder.ParentFolderId, folders.Results.Single().ParentUrn);
    }

    [Fact]
    public async Task Errors_surface_marshalled_and_a_full_gate_as_queue_full()
    {
        using var client = server.CreateClient();
        var (projectId, _, _) = await server.NewFolder(client);

        // An unknown folder id makes the server answer 404, and the marshalled message joins
        // title, code, detail and status into one line.
        var error = await Assert.ThrowsAsync<AccException>(() => client.GetCustomAttributeDefinitionsAsync(
            new GetCustomAttributeDefinitionsRequest { ProjectId = projectId, FolderId = "urn:adsk.wipprod:fs.folder:co.none" }));
        Assert.Equal("Forma API error: Not Found (code=ERR_NOT_FOUND, detail=The folder was not found., HTTP 404)", error.Message);

        // One request may run at a time and none may wait, so of three concurrent calls the first
        // runs and the others are rejected at once.
        using var gated = server.CreateClient(o => o.DataManagement = new AccClientSurfaceSettings { MaxParallelization = 1, MaxQueuingActions = 0 });
        var calls = Enumerable.Range(0, 3).Select(_ => gated.GetHubs(new GetHubsRequest())).ToList();
        // Awaiting Task.WhenAll rethrows the first failure, which is an HttpRequestException
        // carrying the queue-full text, while at least one call still completes.
        var full = await Assert.ThrowsAsync<HttpRequestException>(() => Task.WhenAll(calls));
        Assert.Equal("Forma Data Management SDK request queue is full.", full.Message);
        Assert.Contains(calls, c => c.IsCompletedSuccessfully);
    }
}
