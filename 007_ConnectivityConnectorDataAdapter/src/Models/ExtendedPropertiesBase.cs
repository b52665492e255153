using System.Text.Json.Serialization;

namespace Connectivity.Connector.DataAdapter.Acc.Models;

/// <summary>
/// Base class for extended properties stored in Custom Attributes.
/// ACC uses Custom Attributes for metadata storage.
/// </summary>
internal abstract class ExtendedPropertiesBase
{
    /// <summary>
    /// Vault source type (File, Folder).
    /// </summary>
    public string? SourceType { get; set; }

    /// <summary>
    /// Vault source entity ID.
    /// </summary>
    public string? SourceId { get; set; }

    /// <summary>
    /// Folder path in Vault.
    /// </summary>
    public string? FolderPath { get; set; }

    /// <summary>
    /// Sync mapping ID for origin-aware conflict detection.
    /// Enables/disables cross-origin relationship sync.
    /// </summary>
    public string? SyncMappingId { get; set; }

    /// <summary>
    /// Metadata for the extended properties.
    /// </summary>
    public ExtendedPropertyMetadata? Metadata { get; set; }
}

/// <summary>
/// Metadata for extended properties.
/// </summary>
internal class ExtendedPropertyMetadata
{
    /// <summary>
    /// Last update timestamp.
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// User who last updated.
    /// </summary>
    public string? UpdatedBy { get; set; }
}
