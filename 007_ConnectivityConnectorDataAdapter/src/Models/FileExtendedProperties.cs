using System.Text.Json.Serialization;

namespace Connectivity.Connector.DataAdapter.Acc.Models;

/// <summary>
/// Extended properties stored as Custom Attributes for File entities.
/// ACC uses Custom Attributes for metadata storage.
/// </summary>
internal class FileExtendedProperties : ExtendedPropertiesBase
{
    /// <summary>
    /// Vault file master ID.
    /// </summary>
    public string? FileMasterId { get; set; }

    /// <summary>
    /// Vault file version ID.
    /// </summary>
    public string? FileVersionId { get; set; }

    /// <summary>
    /// Vault file version number.
    /// </summary>
    public int? FileVersion { get; set; }

    /// <summary>
    /// Target version for state tracking during multi-hop version updates.
    /// </summary>
    public int? TargetFileVersion { get; set; }
}
