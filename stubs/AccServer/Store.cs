// Stand-in for the cloud document service: the in-memory state it serves.
using System.Text.Json.Nodes;

namespace AccServer;

public class Hub
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Region { get; init; } = "US";
}

public class Project
{
    public required string Id { get; init; }
    public required string HubId { get; init; }
    public required string Name { get; init; }
    public required string RootFolderId { get; init; }
}

public class Folder
{
    /// <summary>The extension type the client created it with.</summary>
    public string? ExtensionType { get; init; }
    public required string Id { get; init; }
    public required string ProjectId { get; init; }
    public string? ParentId { get; set; }
    public required string Name { get; set; }
    public bool Hidden { get; set; }
    public DateTime LastModified { get; set; } = DateTime.UtcNow;
    public List<AttributeDefinition> Definitions { get; } = new();
}

public class Item
{
    /// <summary>The extension type the client created it with.</summary>
    public string? ExtensionType { get; init; }
    public required string Id { get; init; }
    public required string Uuid { get; init; }
    public required string ProjectId { get; init; }
    public required string ParentId { get; set; }
    public required string DisplayName { get; set; }
    public List<Version> Versions { get; } = new();
    public Version Tip => Versions[^1];
}

public class Version
{
    /// <summary>The extension type the client created it with.</summary>
    public string? ExtensionType { get; init; }
    public required string Id { get; init; }
    public required Item Item { get; init; }
    public required int Number { get; init; }
    public required string Name { get; set; }
    public string? StorageUrn { get; init; }
    public DateTime Created { get; } = DateTime.UtcNow;
    public Dictionary<int, string?> AttributeValues { get; } = new();
}

public class AttributeDefinition
{
    public required int Id { get; init; }
    public required string Name { get; init; }
    public required string Type { get; init; }
    public List<string> ArrayValues { get; init; } = new();
}

/// <summary>Everything the service holds; one lock guards it all.</summary>
public class Store
{
    public const string ObjectPrefix = "urn:adsk.objects:os.object:";
    public const string Bucket = "wip.dm.prod";

    public readonly object Lock = new();
    public List<Hub> Hubs { get; } = new();
    public List<Project> Projects { get; } = new();
    public Dictionary<string, Folder> Folders { get; } = new();
    public Dictionary<string, Item> Items { get; } = new();
    public Dictionary<string, Version> Versions { get; } = new();
    /// <summary>Storage reserved by URN; the bytes once uploaded.</summary>
    public Dictionary<string, byte[]?> Objects { get; } = new();
    public Dictionary<string, string> SignedDownloads { get; } = new();
    /// <summary>URN, then namespace, then key.</summary>
    public Dictionary<string, Dictionary<string, JsonObject>> ExtendedProperties { get; } = new();
    private int _nextDefinitionId = 1000;

    public static string NewId() => Guid.NewGuid().ToString("N")[..22];

    /// <summary>
    /// State is built from the seed file at start and kept only in memory, so whatever clients
    /// create is lost when the process ends, unlike the real service, which keeps it.
    /// </summary>
    public static Store FromSeed(string path)
    {
        var store = new Store();
        var seed = JsonNode.Parse(File.ReadAllText(path))!;
        foreach (var hub in seed["hubs"]!.AsArray())
        {
            var hubId = (string)hub!["id"]!;
            store.Hubs.Add(new Hub { Id = hubId, Name = (string)hub["name"]!, Region = (string?)hub["region"] ?? "US" });
            foreach (var project in hub["projects"]!.AsArray())
            {
                var projectId = ProjectKey((string)project!["id"]!);
                var root = store.AddFolder(projectId, null, "root", hidden: true);
                store.Projects.Add(new Project { Id = projectId, HubId = hubId, Name = (string)project["name"]!, RootFolderId = root.Id });
                foreach (var name in project["topFolders"]!.AsArray())
                    store.AddFolder(projectId, root.Id, (string)name!);
            }
        }
        return store;
    }

    /// <summary>Projects are known with or without the "b." prefix.</summary>
    public static string ProjectKey(string projectId) => projectId.StartsWith("b.", StringComparison.Ordinal) ? projectId[2..] : projectId;

    public Folder? FindFolder(string projectId, string folderId)
        => Folders.GetValueOrDefault(folderId) is { } folder && folder.ProjectId == ProjectKey(projectId) ? folder : null;

    public Version? FindVersion(string projectId, string versionId)
        => Versions.GetValueOrDefault(versionId) is { } version && version.Item.ProjectId == ProjectKey(projectId) ? version : null;

    public Project? FindProject(string projectId) => Projects.FirstOrDefault(p => p.Id == ProjectKey(projectId));

    public Folder AddFolder(string projectId, string? parentId, string name, bool hidden = false, string? extensionType = null)
    {
        var folder = new Folder
        {
            Id = "urn:adsk.wipprod:fs.folder:co." + NewId(), ProjectId = projectId, ParentId = parentId, Name = name, Hidden = hidden, ExtensionType = extensionType
        };
        Folders[folder.Id] = folder;
        return folder;
    }

    public Item AddItem(string projectId, string parentId, string name, string? extensionType)
    {
        var uuid = NewId();
        var item = new Item
        {
            Id = "urn:adsk.wipprod:dm.lineage:" + uuid, Uuid = uuid, ProjectId = projectId, ParentId = parentId, DisplayName = name, ExtensionType = extensionType
        };
        Items[item.Id] = item;
        return item;
    }

    public Version AddVersion(Item item, string name, string? storageUrn, string? extensionType)
    {
        var number = item.Versions.Count + 1;
        var version = new Version
        {
            Id = $"urn:adsk.wipprod:fs.file:vf.{item.Uuid}?version={number}", Item = item, Number = number, Name = name, StorageUrn = storageUrn,
            ExtensionType = extensionType
        };
        item.Versions.Add(version);
        item.DisplayName = name;
        Versions[version.Id] = version;
        return version;
    }

    public AttributeDefinition AddDefinition(Folder folder, string name, string type, List<string> arrayValues)
    {
        var definition = new AttributeDefinition { Id = ++_nextDefinitionId, Name = name, Type = type, ArrayValues = arrayValues };
        folder.Definitions.Add(definition);
        return definition;
    }

    /// <summary>The folder's own definitions and those of its ancestors, which it inherits.</summary>
    public List<AttributeDefinition> DefinitionsFor(Folder folder)
    {
        var all = new List<AttributeDefinition>();
        for (Folder? f = folder; f != null; f = f.ParentId != null ? Folders.GetValueOrDefault(f.ParentId) : null)
            all.AddRange(f.Definitions);
        return all;
    }

    public IEnumerable<Folder> Subfolders(string folderId) => Folders.Values.Where(f => f.ParentId == folderId);

    public IEnumerable<Item> ItemsIn(string folderId) => Items.Values.Where(i => i.ParentId == folderId);

    /// <summary>Folders and items, by URN or, for documents and folders, by id.</summary>
    public bool Exists(string urn) => Folders.ContainsKey(urn) || Items.ContainsKey(urn) || Versions.ContainsKey(urn);
}
