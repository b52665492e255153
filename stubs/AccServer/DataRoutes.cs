// Stand-in for the cloud document service: hubs, projects, folders, items, versions, storage and
// object upload/download, in the JSON:API shapes of the data-management endpoints.
using System.Text.Json.Nodes;

namespace AccServer;

internal static class DataRoutes
{
    private static JsonObject Relationship(string type, string? id) => new() { ["data"] = new JsonObject { ["type"] = type, ["id"] = id } };

    private static JsonObject? Extension(string? type) => type == null ? null : new() { ["type"] = type, ["version"] = "1.0" };

    public static JsonObject HubJson(HttpContext c, Hub hub) => new()
    {
        ["type"] = "hubs", ["id"] = hub.Id,
        ["attributes"] = new JsonObject { ["name"] = hub.Name, ["region"] = hub.Region },
        ["links"] = new JsonObject { ["self"] = Api.Href(c, $"project/v1/hubs/{hub.Id}") }
    };

    public static JsonObject ProjectJson(HttpContext c, Project project) => new()
    {
        ["type"] = "projects", ["id"] = "b." + project.Id,
        ["attributes"] = new JsonObject { ["name"] = project.Name },
        ["links"] = new JsonObject
        {
            ["self"] = Api.Href(c, $"project/v1/hubs/{project.HubId}/projects/b.{project.Id}"),
            ["webView"] = Api.Href(c, $"docs/files/projects/{project.Id}")
        }
    };

    public static JsonObject FolderJson(HttpContext c, Folder folder) => new()
    {
        ["type"] = "folders", ["id"] = folder.Id,
        ["attributes"] = new JsonObject
        {
            ["name"] = folder.Name, ["displayName"] = folder.Name, ["hidden"] = folder.Hidden,
            ["lastModifiedTime"] = Api.Time(folder.LastModified), ["extension"] = Extension(folder.ExtensionType)
        },
        ["relationships"] = new JsonObject { ["parent"] = Relationship("folders", folder.ParentId) },
        ["links"] = new JsonObject
        {
            ["self"] = Api.Href(c, $"data/v1/projects/b.{folder.ProjectId}/folders/{Uri.EscapeDataString(folder.Id)}"),
            ["webView"] = Api.Href(c, $"docs/files/projects/{folder.ProjectId}?folderUrn={Uri.EscapeDataString(folder.Id)}")
        }
    };

    public static JsonObject ItemJson(HttpContext c, Item item) => new()
    {
        ["type"] = "items", ["id"] = item.Id,
        ["attributes"] = new JsonObject { ["displayName"] = item.DisplayName, ["extension"] = Extension(item.ExtensionType) },
        ["relationships"] = new JsonObject
        {
            ["parent"] = Relationship("folders", item.ParentId),
            ["tip"] = Relationship("versions", item.Versions.Count > 0 ? item.Tip.Id : null)
        },
        ["links"] = new JsonObject
        {
            ["self"] = Api.Href(c, $"data/v1/projects/b.{item.ProjectId}/items/{Uri.EscapeDataString(item.Id)}"),
            ["webView"] = Api.Href(c, $"docs/files/projects/{item.ProjectId}?entityId={Uri.EscapeDataString(item.Id)}")
        }
    };

    public static JsonObject VersionJson(HttpContext c, Version version, Store store) => new()
    {
        ["type"] = "versions", ["id"] = version.Id,
        ["attributes"] = new JsonObject
        {
            ["name"] = version.Name, ["displayName"] = version.Name, ["versionNumber"] = version.Number,
            ["createTime"] = Api.Time(version.Created),
            ["storageSize"] = version.StorageUrn != null ? store.Objects.GetValueOrDefault(version.StorageUrn)?.Length : null,
            ["extension"] = Extension(version.ExtensionType)
        },
        ["relationships"] = new JsonObject
        {
            ["item"] = Relationship("items", version.Item.Id),
            ["storage"] = version.StorageUrn != null ? Relationship("objects", version.StorageUrn) : null
        },
        ["links"] = new JsonObject
        {
            ["self"] = Api.Href(c, $"data/v1/projects/b.{version.Item.ProjectId}/versions/{Uri.EscapeDataString(version.Id)}"),
            ["webView"] = Api.Href(c, $"docs/files/projects/{version.Item.ProjectId}?entityId={Uri.EscapeDataString(version.Id)}")
        }
    };

    private static JsonObject Document(JsonNode data, JsonArray? included = null)
    {
        var document = new JsonObject { ["jsonapi"] = Api.Version(), ["data"] = data };
        if (included != null)
            document["included"] = included;
        return document;
    }

    private static string? Attribute(JsonNode? body, string name) => (string?)body?["data"]?["attributes"]?[name];

    private static string? ExtensionType(JsonNode? node) => (string?)node?["attributes"]?["extension"]?["type"];

    private static string? RelationshipId(JsonNode? node, string name) => (string?)node?["relationships"]?[name]?["data"]?["id"];

    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/project/v1/hubs", (HttpContext c) =>
        {
            lock (store.Lock)
                return Api.JsonApi(new JsonObject
                {
                    ["jsonapi"] = Api.Version(), ["links"] = new JsonObject { ["self"] = Api.Href(c, "project/v1/hubs") },
                    ["data"] = new JsonArray(store.Hubs.Select(h => (JsonNode)HubJson(c, h)).ToArray())
                });
        });

        app.MapGet("/project/v1/hubs/{hubId}", (HttpContext c, string hubId) =>
        {
            lock (store.Lock)
            {
                var hub = store.Hubs.FirstOrDefault(h => h.Id == hubId);
                return hub == null ? Api.NotFound("hub") : Api.JsonApi(Document(HubJson(c, hub)));
            }
        });

        app.MapGet("/project/v1/hubs/{hubId}/projects", (HttpContext c, string hubId) =>
        {
            lock (store.Lock)
            {
                if (store.Hubs.All(h => h.Id != hubId))
                    return Api.NotFound("hub");
                var projects = store.Projects.Where(p => p.HubId == hubId).Select(p => (JsonNode)ProjectJson(c, p)).ToList();
                return Api.JsonApi(Api.Page(c, projects, 200, $"project/v1/hubs/{hubId}/projects"));
            }
        });

        app.MapGet("/project/v1/hubs/{hubId}/projects/{projectId}", (HttpContext c, string hubId, string projectId) =>
        {
            lock (store.Lock)
            {
                var project = store.FindProject(projectId);
                return project == null || project.HubId != hubId ? Api.NotFound("project") : Api.JsonApi(Document(ProjectJson(c, project)));
            }
        });

        app.MapGet("/project/v1/hubs/{hubId}/projects/{projectId}/topFolders", (HttpContext c, string hubId, string projectId) =>
        {
            lock (store.Lock)
            {
                var project = store.FindProject(projectId);
                if (project == null || project.HubId != hubId)
                    return Api.NotFound("project");
                return Api.JsonApi(Document(new JsonArray(store.Subfolders(project.RootFolderId).Select(f => (JsonNode)FolderJson(c, f)).ToArray())));
            }
        });

        app.MapGet("/data/v1/projects/{projectId}/folders/{folderId}", (HttpContext c, string projectId, string folderId) =>
        {
            lock (store.Lock)
            {
                var folder = store.FindFolder(projectId, folderId);
                return folder == null ? Api.NotFound("folder") : Api.JsonApi(Document(FolderJson(c, folder)));
            }
        });

        app.MapGet("/data/v1/projects/{projectId}/folders/{folderId}/parent", (HttpContext c, string projectId, string folderId) =>
        {
            lock (store.Lock)
            {
                var folder = store.FindFolder(projectId, folderId);
                var parent = folder?.ParentId != null ? store.Folders[folder.ParentId] : null;
                return parent == null ? Api.NotFound("parent folder") : Api.JsonApi(Document(FolderJson(c, parent)));
            }
        });

        app.MapGet("/data/v1/projects/{projectId}/folders/{folderId}/contents", (HttpContext c, string projectId, string folderId) =>
        {
            lock (store.Lock)
            {
                var folder = store.FindFolder(projectId, folderId);
                if (folder == null)
                    return Api.NotFound("folder");
                var query = c.Request.Query;
                var types = query["filter[type]"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
                var ids = query["filter[id]"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
                var extensionTypes = query["filter[extension.type]"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
                var includeHidden = string.Equals(query["includeHidden"], "true", StringComparison.OrdinalIgnoreCase);
                var entries = store.Subfolders(folder.Id).Where(f => includeHidden || !f.Hidden).Select(f => FolderJson(c, f))
                    .Concat(store.ItemsIn(folder.Id).Select(i => ItemJson(c, i)))
                    .Where(e => types.Length == 0 || types.Contains((string?)e["type"]))
                    .Where(e => ids.Length == 0 || ids.Contains((string?)e["id"]))
                    .Where(e => extensionTypes.Length == 0 || extensionTypes.Contains((string?)e["attributes"]!["extension"]?["type"]))
                    .Select(e => (JsonNode)e).ToList();
                return Api.JsonApi(Api.Page(c, entries, 200, $"data/v1/projects/{projectId}/folders/{Uri.EscapeDataString(folderId)}/contents"));
            }
        });

        // Tip versions of the items anywhere below the folder whose attribute matches one of the
        // values, ignoring case; the items come in "included".
        app.MapGet("/data/v1/projects/{projectId}/folders/{folderId}/search", (HttpContext c, string projectId, string folderId) =>
        {
            lock (store.Lock)
            {
                var folder = store.FindFolder(projectId, folderId);
                if (folder == null)
                    return Api.NotFound("folder");
                var filters = c.Request.Query.Where(q => q.Key.StartsWith("filter[", StringComparison.Ordinal))
                    .Select(q => (Field: q.Key[7..^1], Values: q.Value.ToString().Split(','))).ToList();
                var below = new HashSet<string> { folder.Id };
                for (var added = true; added;)
                    added = store.Folders.Values.Where(f => f.ParentId != null && below.Contains(f.ParentId)).Aggregate(false, (any, f) => below.Add(f.Id) || any);
                var versions = store.Items.Values.Where(i => below.Contains(i.ParentId) && i.Versions.Count > 0).Select(i => VersionJson(c, i.Tip, store))
                    .Where(v => filters.All(f => f.Values.Any(value =>
                        string.Equals((string?)v.Select(f.Field), value, StringComparison.OrdinalIgnoreCase))))
                    .Select(v => (JsonNode)v).ToList();
                var page = Api.Page(c, versions, 50, $"data/v1/projects/{projectId}/folders/{Uri.EscapeDataString(folderId)}/search");
                page["included"] = new JsonArray(page["data"]!.AsArray()
                    .Select(v => (JsonNode)ItemJson(c, store.Versions[(string)v!["id"]!].Item)).ToArray());
                return Api.JsonApi(page);
            }
        });

        app.MapPost("/data/v1/projects/{projectId}/folders", async (HttpContext c, string projectId) =>
        {
            var body = await Api.Body(c);
            lock (store.Lock)
            {
                var parent = store.FindFolder(projectId, RelationshipId(body?["data"], "parent") ?? "");
                var name = Attribute(body, "name");
                if (parent == null)
                    return Api.NotFound("parent folder");
                if (string.IsNullOrWhiteSpace(name))
                    return Api.Error(400, "BAD_INPUT", "Bad Request", "A folder name is required.");
                if (store.Subfolders(parent.Id).Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                    return Api.Error(409, "CONFLICT", "Conflict", $"A folder named '{name}' already exists.");
                return Api.JsonApi(Document(FolderJson(c, store.AddFolder(parent.ProjectId, parent.Id, name, extensionType: ExtensionType(body?["data"])))), 201);
            }
        });

        app.MapMethods("/data/v1/projects/{projectId}/folders/{folderId}", ["PATCH"], async (HttpContext c, string projectId, string folderId) =>
        {
            var body = await Api.Body(c);
            lock (store.Lock)
            {
                var folder = store.FindFolder(projectId, folderId);
                if (folder == null)
                    return Api.NotFound("folder");
                var newParent = RelationshipId(body?["data"], "parent");
                if (newParent != null && store.FindFolder(projectId, newParent) == null)
                    return Api.NotFound("parent folder");
                folder.Name = Attribute(body, "name") ?? folder.Name;
                folder.Hidden = (bool?)body?["data"]?["attributes"]?["hidden"] ?? folder.Hidden;
                folder.ParentId = newParent ?? folder.ParentId;
                folder.LastModified = DateTime.UtcNow;
                return Api.JsonApi(Document(FolderJson(c, folder)));
            }
        });

        app.MapPost("/data/v1/projects/{projectId}/storage", async (HttpContext c, string projectId) =>
        {
            var body = await Api.Body(c);
            lock (store.Lock)
            {
                if (store.FindFolder(projectId, RelationshipId(body?["data"], "target") ?? "") == null)
                    return Api.NotFound("target folder");
                var urn = $"{Store.ObjectPrefix}{Store.Bucket}/{Guid.NewGuid()}{Path.GetExtension(Attribute(body, "name"))}";
                store.Objects[urn] = null;
                return Api.JsonApi(Document(new JsonObject { ["type"] = "objects", ["id"] = urn }), 201);
            }
        });

        app.MapPost("/data/v1/projects/{projectId}/items", async (HttpContext c, string projectId) =>
        {
            var body = await Api.Body(c);
            lock (store.Lock)
            {
                var parent = store.FindFolder(projectId, RelationshipId(body?["data"], "parent") ?? "");
                var name = Attribute(body, "displayName");
                if (parent == null)
                    return Api.NotFound("parent folder");
                if (string.IsNullOrWhiteSpace(name))
                    return Api.Error(400, "BAD_INPUT", "Bad Request", "An item display name is required.");
                if (store.ItemsIn(parent.Id).Any(i => string.Equals(i.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
                    return Api.Error(409, "CONFLICT", "Conflict", $"An item named '{name}' already exists in this folder.");
                var included = body?["included"]?.AsArray().FirstOrDefault();
                var storage = RelationshipId(included, "storage");
                if (storage != null && !store.Objects.ContainsKey(storage))
                    return Api.NotFound("storage");
                var item = store.AddItem(parent.ProjectId, parent.Id, name, ExtensionType(body?["data"]));
                var version = store.AddVersion(item, (string?)included?["attributes"]?["name"] ?? name, storage, ExtensionType(included));
                return Api.JsonApi(Document(ItemJson(c, item), new JsonArray(VersionJson(c, version, store))), 201);
            }
        });

        app.MapGet("/data/v1/projects/{projectId}/items/{itemId}", (HttpContext c, string projectId, string itemId) =>
            WithItem(store, projectId, itemId, item => Api.JsonApi(Document(ItemJson(c, item)))));

        app.MapMethods("/data/v1/projects/{projectId}/items/{itemId}", ["PATCH"], async (HttpContext c, string projectId, string itemId) =>
        {
            var body = await Api.Body(c);
            return WithItem(store, projectId, itemId, item =>
            {
                item.DisplayName = Attribute(body, "displayName") ?? item.DisplayName;
                return Api.JsonApi(Document(ItemJson(c, item)));
            });
        });

        app.MapGet("/data/v1/projects/{projectId}/items/{itemId}/tip", (HttpContext c, string projectId, string itemId) =>
            WithItem(store, projectId, itemId, item => Api.JsonApi(Document(VersionJson(c, item.Tip, store)))));

        app.MapGet("/data/v1/projects/{projectId}/items/{itemId}/parent", (HttpContext c, string projectId, string itemId) =>
            WithItem(store, projectId, itemId, item => Api.JsonApi(Document(FolderJson(c, store.Folders[item.ParentId])))));

        app.MapGet("/data/v1/projects/{projectId}/items/{itemId}/versions", (HttpContext c, string projectId, string itemId) =>
            WithItem(store, projectId, itemId, item => Api.JsonApi(Api.Page(c,
                item.Versions.AsEnumerable().Reverse().Select(v => (JsonNode)VersionJson(c, v, store)).ToList(), 200,
                $"data/v1/projects/{projectId}/items/{Uri.EscapeDataString(itemId)}/versions"))));

        app.MapGet("/data/v1/projects/{projectId}/versions/{versionId}", (HttpContext c, string projectId, string versionId) =>
        {
            lock (store.Lock)
            {
                var version = store.FindVersion(projectId, versionId);
                return version == null ? Api.NotFound("version") : Api.JsonApi(Document(VersionJson(c, version, store)));
            }
        });

        app.MapPost("/data/v1/projects/{projectId}/versions", async (HttpContext c, string projectId) =>
        {
            var body = await Api.Body(c);
            lock (store.Lock)
            {
                var item = store.Items.GetValueOrDefault(RelationshipId(body?["data"], "item") ?? "");
                var storage = RelationshipId(body?["data"], "storage");
                if (item == null || item.ProjectId != Store.ProjectKey(projectId))
                    return Api.NotFound("item");
                if (storage == null || !store.Objects.ContainsKey(storage))
                    return Api.NotFound("storage");
                var version = store.AddVersion(item, Attribute(body, "name") ?? item.DisplayName, storage, ExtensionType(body?["data"]));
                return Api.JsonApi(Document(VersionJson(c, version, store)), 201);
            }
        });

        app.MapMethods("/data/v1/projects/{projectId}/versions/{versionId}", ["PATCH"], async (HttpContext c, string projectId, string versionId) =>
        {
            var body = await Api.Body(c);
            lock (store.Lock)
            {
                var version = store.FindVersion(projectId, versionId);
                if (version == null)
                    return Api.NotFound("version");
                version.Name = Attribute(body, "name") ?? version.Name;
                return Api.JsonApi(Document(VersionJson(c, version, store)));
            }
        });

        app.MapPut("/oss/v2/buckets/{bucketKey}/objects/{objectKey}", async (HttpContext c, string bucketKey, string objectKey) =>
        {
            var urn = $"{Store.ObjectPrefix}{bucketKey}/{objectKey}";
            using var bytes = new MemoryStream();
            await c.Request.Body.CopyToAsync(bytes);
            lock (store.Lock)
            {
                if (!store.Objects.ContainsKey(urn))
                    return Api.Flat(404, "NOT_FOUND", "Not Found", $"No storage was created for {bucketKey}/{objectKey}.");
                store.Objects[urn] = bytes.ToArray();
            }
            return Api.Json(new JsonObject
            {
                ["bucketKey"] = bucketKey, ["objectKey"] = objectKey, ["objectId"] = urn, ["size"] = bytes.Length,
                ["contentType"] = c.Request.ContentType
            });
        });

        app.MapGet("/oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3download", (HttpContext c, string bucketKey, string objectKey) =>
        {
            var urn = $"{Store.ObjectPrefix}{bucketKey}/{objectKey}";
            lock (store.Lock)
            {
                if (store.Objects.GetValueOrDefault(urn) is not { } bytes)
                    return Api.Flat(404, "NOT_FOUND", "Not Found", $"Object {bucketKey}/{objectKey} has no content.");
                // In this stub the token never expires, and the URL points back at this server's
                // /signed route, which serves the bytes to whoever holds the token; the real
                // service instead returns a signed storage URL that lapses after a few minutes.
                var token = Guid.NewGuid().ToString("N");
                store.SignedDownloads[token] = urn;
                return Api.Json(new JsonObject { ["status"] = "complete", ["url"] = Api.Href(c, "signed/" + token)["href"]!.DeepClone(), ["size"] = bytes.Length });
            }
        });

        app.MapGet("/signed/{token}", (string token) =>
        {
            lock (store.Lock)
                return store.SignedDownloads.TryGetValue(token, out var urn) && store.Objects.GetValueOrDefault(urn) is { } bytes
                    ? Results.Bytes(bytes, "application/octet-stream")
                    : Results.NotFound();
        });
    }


    private static IResult WithItem(Store store, string projectId, string itemId, Func<Item, IResult> found)
    {
        lock (store.Lock)
            return store.Items.GetValueOrDefault(itemId) is { } item && item.ProjectId == Store.ProjectKey(projectId) ? found(item) : Api.NotFound("item");
    }

    private static JsonNode? Select(this JsonNode node, string path)
        => path.Split('.').Aggregate((JsonNode?)node, (current, name) => current?[name]);
}
