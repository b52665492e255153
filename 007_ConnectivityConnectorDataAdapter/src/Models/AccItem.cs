using Autodesk.Acc.Client.Entities.Objects;

namespace Connectivity.Connector.DataAdapter.Acc.Models;

/// <summary>
/// ACC-specific item representation with parsed URN information.
/// Uses ACC entity names (Id instead of ItemLineageId, etc.).
/// </summary>
internal class AccItem
{
    /// <summary>
    /// Item identifier (document urn without version suffix).
    /// </summary>
    public string? Id { get; set; }

    /// <summary>
    /// ItemName and ParentId come from the item; the version fields below are null when the item
    /// was created without content.
    /// </summary>
    public string? ItemName { get; set; }
    public string? ParentId { get; set; }

    // Version-specific data (populated when version context is known)

    /// <summary>Version name (e.g. "file.ipt").</summary>
    public string? VersionName { get; set; }
    /// <summary>Version identifier (urn including version suffix). May be null for new items.</summary>
    public string? VersionId { get; set; }
    /// <summary>Version number parsed from VersionId. May be null for new items.</summary>
    public int? VersionNumber { get; set; }
    /// <summary>Storage urn for the backing file.</summary>
    public string? StorageUrn { get; set; }

    // Metadata
    public string? WebUrl { get; set; }

    /// <summary>
    /// Custom attribute values for this item.
    /// </summary>
    public List<CustomAttributeValue>? CustomAttributes { get; set; }

    public AccItemVersion? CurrentVersion { get; set; }
}

/// <summary>
/// The item's current (tip) version, with the custom attribute values it carries as its metadata.
/// </summary>
internal class AccItemVersion
{
    public string? Id { get; set; }

    public List<CustomAttributeValue>? Metadata { get; set; }
}
