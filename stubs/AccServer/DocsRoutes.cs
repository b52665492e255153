// Stand-in for the cloud document service: custom attribute definitions and values (docs v1),
// extended properties and the documents/folders batch-get (dm/v3).
using System.Globalization;
using System.Text.Json.Nodes;

namespace AccServer;

/// <summary>
/// Registers in-memory HTTP routes that imitate the document service over the shared Store, holding
/// store.Lock for every lookup or change; handlers that take a body read it before taking the lock.
/// The batch routes put found entries under results and one not-found error per unmatched key under
/// errors. The custom-attribute update checks every value before writing any, so one rejected value
/// leaves the version unchanged. Several returned fields, such as the processing state, the trash
/// and deletion flags and the MIME type, are fixed literals here rather than read from stored data.
/// </summary>
internal static class DocsRoutes
{
    private static JsonObject DefinitionJson(AttributeDefinition d) => new()
    {
        ["id"] = d.Id, ["name"] = d.Name, ["type"] = d.Type,
        ["arrayValues"] = new JsonArray(d.ArrayValues.Select(v => (JsonNode)v).ToArray())
    };

    private static JsonObject ValueJson(AttributeDefinition d, string? value) => new()
    {
        ["id"] = d.Id, ["type"] = d.Type, ["name"] = d.Name, ["value"] = value
    };

    private static JsonObject BatchError(string urn) => new()
    {
        ["urn"] = urn, ["code"] = "ERR_RESOURCE_NOT_EXIST", ["title"] = "Resource does not exist", ["detail"] = $"{urn} was not found."
    };

    private static JsonObject Batch(IEnumerable<JsonNode> results, IEnumerable<JsonNode> errors) => new()
    {
        ["results"] = new JsonArray(results.ToArray()), ["errors"] = new JsonArray(errors.ToArray())
    };

    /// <summary>The stored text of a value, or an error message when the definition refuses it.</summary>
    private static (string? Value, string? Error) Check(AttributeDefinition definition, JsonNode? value)
    {
        var text = value?.ToString();
        if (string.IsNullOrEmpty(text))
            return (null, null);
        switch (definition.Type)
        {
            case "date":
                return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date)
                    ? (date.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture), null)
                    : (null, $"'{text}' is not a date.");
            case "array":
                return definition.ArrayValues.Contains(text) ? (text, null) : (null, $"'{text}' is not one of the values of {definition.Name}.");
            default:
                return (text, null);
        }
    }

    public static void Map(WebApplication app, Store store)
    {
        const string docs = "/bim360/docs/v1/projects/{projectId}";

        app.MapGet(docs + "/folders/{folderId}/custom-attribute-definitions", (HttpContext c, string projectId, string folderId) =>
        {
            lock (store.Lock)
            {
                if (store.FindFolder(projectId, folderId) is not { } folder)
                    return Api.Flat(404, "ERR_NOT_FOUND", "Not Found", "The folder was not found.");
                var all = store.DefinitionsFor(folder);
                var limit = int.TryParse(c.Request.Query["limit"], out var l) && l > 0 ? l : 200;
                var offset = int.TryParse(c.Request.Query["offset"], out var o) && o > 0 ? o : 0;
                return Api.Json(new JsonObject
                {
                    ["pagination"] = new JsonObject { ["limit"] = limit, ["offset"] = offset, ["totalResults"] = all.Count },
                    ["results"] = new JsonArray(all.Skip(offset).Take(limit).Select(d => (JsonNode)DefinitionJson(d)).ToArray())
                });
            }
        });

        app.MapPost(docs + "/folders/{folderId}/custom-attribute-definitions", async (HttpContext c, string projectId, string folderId) =>
        {
            var body = await Api.Body(c);
            var name = (string?)body?["name"];
            var type = (string?)body?["type"];
            var values = body?["arrayValues"]?.AsArray().Select(v => (string)v!).ToList() ?? new List<string>();
            lock (store.Lock)
            {
                if (store.FindFolder(projectId, folderId) is not { } folder)
                    return Api.Flat(404, "ERR_NOT_FOUND", "Not Found", "The folder was not found.");
                if (string.IsNullOrWhiteSpace(name) || type is not ("string" or "date" or "array") || (type == "array" && values.Count == 0))
                    return Api.Flat(400, "ERR_BAD_INPUT", "Bad Request", "A name, a type of string, date or array, and values for an array are required.");
                if (store.DefinitionsFor(folder).Any(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)))
                    return Api.Flat(409, "ERR_DUPLICATE_NAME", "Conflict", $"A custom attribute named '{name}' already exists.");
                return Api.Json(DefinitionJson(store.AddDefinition(folder, name, type, type == "array" ? values : new List<string>())), 201);
            }
        });

        app.MapPost(docs + "/versions:batch-get", async (HttpContext c, string projectId) =>
        {
            var urns = (await Api.Body(c))?["urns"]?.AsArray().Select(u => (string)u!).ToList() ?? new List<string>();
            lock (store.Lock)
            {
                var found = urns.Select(u => store.FindVersion(projectId, u)).Where(v => v != null).Select(v => v!).ToList();
                return Api.Json(Batch(found.Select(v => (JsonNode)new JsonObject
                {
                    ["urn"] = v.Id, ["itemUrn"] = v.Item.Id, ["name"] = v.Name, ["title"] = v.Name,
                    ["number"] = v.Number.ToString(CultureInfo.InvariantCulture), ["createTime"] = Api.Time(v.Created),
                    ["storageUrn"] = v.StorageUrn, ["storageSize"] = v.StorageUrn != null ? store.Objects.GetValueOrDefault(v.StorageUrn)?.Length : null,
                    ["entityType"] = "SEED_FILE", ["revisionNumber"] = v.Number, ["processState"] = "PROCESSING_COMPLETE",
                    ["customAttributes"] = new JsonArray(store.DefinitionsFor(store.Folders[v.Item.ParentId])
                        .Select(d => (JsonNode)ValueJson(d, v.AttributeValues.GetValueOrDefault(d.Id))).ToArray())
                }), urns.Where(u => found.All(v => v.Id != u)).Select(u => (JsonNode)BatchError(u))));
            }
        });

        app.MapPost(docs + "/versions/{versionId}/custom-attributes:batch-update", async (HttpContext c, string projectId, string versionId) =>
        {
            var updates = (await Api.Body(c))?.AsArray() ?? new JsonArray();
            lock (store.Lock)
            {
                if (store.FindVersion(projectId, versionId) is not { } version)
                    return Api.Flat(404, "ERR_NOT_FOUND", "Not Found", "The version was not found.");
                var definitions = store.DefinitionsFor(store.Folders[version.Item.ParentId]);
                var checkedValues = new List<(AttributeDefinition Definition, string? Value)>();
                foreach (var update in updates)
                {
                    var definition = definitions.FirstOrDefault(d => d.Id == (int?)update?["id"]);
                    if (definition == null)
                        return Api.Flat(400, "ERR_BAD_INPUT", "Bad Request", $"Custom attribute {update?["id"]} is not defined for this folder.");
                    var (value, error) = Check(definition, update?["value"]);
                    if (error != null)
                        return Api.Flat(400, "ERR_BAD_INPUT", "Bad Request", error);
                    checkedValues.Add((definition, value));
                }
                foreach (var (definition, value) in checkedValues)
                    version.AttributeValues[definition.Id] = value;
                return Api.Json(new JsonObject { ["results"] = new JsonArray(checkedValues.Select(v => (JsonNode)ValueJson(v.Definition, v.Value)).ToArray()) });
            }
        });

        const string dm = "/dm/v3/projects/{projectId}";

        app.MapPost(dm + "/extended-properties:batch-get", async (HttpContext c, string projectId) =>
        {
            var queries = (await Api.Body(c))?["data"]?.AsArray() ?? new JsonArray();
            lock (store.Lock)
            {
                var results = new List<JsonNode>();
                var errors = new List<JsonNode>();
                foreach (var query in queries)
                {
                    var urn = (string?)query?["urn"] ?? "";
                    var ns = (string?)query?["namespace"];
                    if (!store.Exists(urn))
                    {
                        errors.Add(BatchError(urn));
                        continue;
                    }
                    var stored = store.ExtendedProperties.GetValueOrDefault(urn) ?? new Dictionary<string, JsonObject>();
                    var properties = new JsonObject();
                    foreach (var (name, values) in stored.Where(s => ns == null || s.Key == ns))
                        properties[name] = values.DeepClone();
                    results.Add(new JsonObject { ["urn"] = urn, ["extendedProperties"] = properties });
                }
                return Api.Json(Batch(results, errors));
            }
        });

        // "namespace:key" names are kept per namespace, merged with what is there, stamped with
        // the time and the user.
        IResult SetProperties(HttpContext c, string urn, JsonNode? body, Func<string, bool> known)
        {
            lock (store.Lock)
            {
                if (!known(urn))
                    return Api.Flat(404, "ERR_RESOURCE_NOT_EXIST", "Resource does not exist", $"{urn} was not found.");
                if (body?["data"] is not JsonObject data)
                    return Api.Flat(400, "ERR_BAD_INPUT", "Bad Request", "The properties go in a data object.");
                var stored = store.ExtendedProperties.TryGetValue(urn, out var s) ? s : store.ExtendedProperties[urn] = new();
                foreach (var (name, value) in data)
                {
                    var colon = name.IndexOf(':');
                    if (colon <= 0)
                        return Api.Flat(400, "ERR_BAD_INPUT", "Bad Request", $"'{name}' has no namespace.");
                    var ns = stored.TryGetValue(name[..colon], out var n) ? n : stored[name[..colon]] = new JsonObject();
                    ns[name[(colon + 1)..]] = value?.DeepClone();
                    ns["updatedAt"] = Api.Time(DateTime.UtcNow);
                    ns["updatedBy"] = c.Request.Headers["x-user-id"].FirstOrDefault() ?? "service-user";
                }
                return Results.NoContent();
            }
        }

        app.MapPost(dm + "/documents/{documentUrn}/extended-properties", async (HttpContext c, string documentUrn) =>
            SetProperties(c, documentUrn, await Api.Body(c), urn => store.Items.ContainsKey(urn) || store.Versions.ContainsKey(urn)));

        app.MapPost(dm + "/folders/{folderUrn}/extended-properties", async (HttpContext c, string folderUrn) =>
            SetProperties(c, folderUrn, await Api.Body(c), urn => store.Folders.ContainsKey(urn)));

        app.MapPost(dm + "/documents:batch-get", async (HttpContext c, string projectId) =>
        {
            var (ids, urns) = Lookups(await Api.Body(c));
            lock (store.Lock)
            {
                var asked = ids.Select(id => (Key: id, Item: store.Items.Values.FirstOrDefault(i => i.Uuid == id)))
                    .Concat(urns.Select(urn => (Key: urn, Item: store.Items.GetValueOrDefault(urn))))
                    .Select(a => a.Item != null && a.Item.ProjectId == Store.ProjectKey(projectId) ? a : (a.Key, null)).ToList();
                return Api.Json(Batch(asked.Where(a => a.Item != null).Select(a => (JsonNode)new JsonObject
                {
                    ["urn"] = a.Item!.Id, ["id"] = a.Item.Uuid, ["name"] = a.Item.DisplayName, ["entityType"] = "document",
                    ["tipVersionUrn"] = a.Item.Tip.Id, ["parentFolderUrn"] = a.Item.ParentId, ["trashed"] = false,
                    ["includedVersion"] = new JsonObject
                    {
                        ["urn"] = a.Item.Tip.Id, ["id"] = a.Item.Uuid, ["versionNumber"] = a.Item.Tip.Number,
                        ["storageUrn"] = a.Item.Tip.StorageUrn, ["mimeType"] = "application/octet-stream", ["name"] = a.Item.Tip.Name
                    }
                }), asked.Where(a => a.Item == null).Select(a => (JsonNode)BatchError(a.Key))));
            }
        });

        app.MapPost(dm + "/folders:batch-get", async (HttpContext c, string projectId) =>
        {
            var (ids, urns) = Lookups(await Api.Body(c));
            lock (store.Lock)
            {
                var asked = ids.Select(id => (Key: id, Folder: store.Folders.Values.FirstOrDefault(f => f.Id.EndsWith(":co." + id, StringComparison.Ordinal))))
                    .Concat(urns.Select(urn => (Key: urn, Folder: store.Folders.GetValueOrDefault(urn))))
                    .Select(a => a.Folder != null && a.Folder.ProjectId == Store.ProjectKey(projectId) ? a : (a.Key, null)).ToList();
                return Api.Json(Batch(asked.Where(a => a.Folder != null).Select(a => (JsonNode)new JsonObject
                {
                    ["urn"] = a.Folder!.Id, ["uuid"] = a.Folder.Id[(a.Folder.Id.LastIndexOf(":co.", StringComparison.Ordinal) + 4)..],
                    ["name"] = a.Folder.Name, ["parentUrn"] = a.Folder.ParentId, ["isDeleted"] = false, ["trashed"] = false,
                    ["hasSubfolders"] = store.Subfolders(a.Folder.Id).Any()
                }), asked.Where(a => a.Folder == null).Select(a => (JsonNode)BatchError(a.Key))));
            }
        });
    }

    private static (List<string> Ids, List<string> Urns) Lookups(JsonNode? body)
        => (body?["ids"]?.AsArray().Select(i => (string)i!).ToList() ?? new List<string>(),
            body?["urns"]?.AsArray().Select(u => (string)u!).ToList() ?? new List<string>());
}
