using System.Globalization;

namespace Connectivity.Connector.DataAdapter.Acc.Utils;

/// <summary>
/// Static utility for building and parsing ACC compound IDs that pair a project ID with an item URN.
/// Compound IDs serve as the ACC-native identifiers for Files, Folders, and Versions.
/// Format: <c>{projectId}|{urn}</c>.
/// </summary>
public static class AccUrnHelper
{
    /// <summary>
    /// Project IDs must not contain this character, because parsing splits at its first occurrence;
    /// URNs may contain it.
    /// </summary>
    private const char Separator = '|';

    /// <summary>
    /// Builds a compound file ID from a project ID and a file URN.
    /// </summary>
    public static string BuildFileId(string projectId, string fileUrn)
    {
        return BuildCompoundId(projectId, fileUrn, nameof(fileUrn));
    }

    /// <summary>
    /// Builds a compound folder ID from a project ID and a folder URN.
    /// </summary>
    public static string BuildFolderId(string projectId, string folderUrn)
    {
        return BuildCompoundId(projectId, folderUrn, nameof(folderUrn));
    }

    /// <summary>
    /// Builds a compound version ID from a project ID and a version URN.
    /// </summary>
    public static string BuildVersionId(string projectId, string versionUrn)
    {
        return BuildCompoundId(projectId, versionUrn, nameof(versionUrn));
    }

    /// <summary>
    /// Parses a compound file ID back into its project ID and file URN components.
    /// </summary>
    public static (string ProjectId, string FileUrn) ParseFileId(string scopedFileId)
    {
        var (projectId, fileUrn) = ParseCompoundId(scopedFileId, "file ID", nameof(scopedFileId), "fileUrn");
        return (projectId, fileUrn);
    }

    /// <summary>
    /// Parses a compound folder ID back into its project ID and folder URN components.
    /// </summary>
    public static (string ProjectId, string FolderUrn) ParseFolderId(string scopedFolderId)
    {
        var (projectId, folderUrn) = ParseCompoundId(scopedFolderId, "folder ID", nameof(scopedFolderId), "folderUrn");
        return (projectId, folderUrn);
    }

    /// <summary>
    /// Parses a compound version ID back into its project ID and version URN components.
    /// </summary>
    public static (string ProjectId, string VersionUrn) ParseVersionId(string scopedVersionId)
    {
        var (projectId, versionUrn) = ParseCompoundId(scopedVersionId, "version ID", nameof(scopedVersionId), "versionUrn");
        return (projectId, versionUrn);
    }

    /// <summary>
    /// Composes a full version URN from a lineage URN and a 1-based version number.
    /// </summary>
    public static string? BuildVersionUrnFromLineageUrn(string lineageUrn, int versionNumber)
    {
        // Returns null instead of throwing for an empty lineage URN or a version number of zero or
        // less.
        if (string.IsNullOrEmpty(lineageUrn) || versionNumber <= 0)
            return null;

        // Example: "urn:adsk.wipprod:dm.lineage:ABC" with version 3 gives
        // "urn:adsk.wipprod:fs.file:vf.ABC?version=3". Any text before the segment is kept as the
        // prefix.
        var lineageSegmentIndex = lineageUrn.IndexOf("dm.lineage:", StringComparison.OrdinalIgnoreCase);
        if (lineageSegmentIndex < 0)
            return null;

        var prefix = lineageUrn[..lineageSegmentIndex];
        var itemId = lineageUrn[(lineageSegmentIndex + "dm.lineage:".Length)..];

        return $"{prefix}fs.file:vf.{itemId}?version={versionNumber}";
    }

    /// <summary>
    /// Extracts the version number from a full version URN's <c>?version=N</c> query parameter.
    /// </summary>
    public static bool TryGetVersionNumberFromVersionUrn(string? versionUrn, out int versionNumber)
    {
        versionNumber = 0;

        if (string.IsNullOrEmpty(versionUrn))
            return false;

        var versionQueryIndex = versionUrn.IndexOf("?version=", StringComparison.OrdinalIgnoreCase);
        if (versionQueryIndex < 0)
            return false;

        // Example: "...?version=12&x=1" gives 12. Only the first "?version=" occurrence is read.
        var numberSlice = versionUrn[(versionQueryIndex + "?version=".Length)..];

        var ampersandIndex = numberSlice.IndexOf('&');
        if (ampersandIndex >= 0)
            numberSlice = numberSlice[..ampersandIndex];

        // NumberStyles.None rejects signs, spaces and separators, so "+3" or " 3" fail; zero also
        // fails. On failure the out value may hold the parsed number or zero.
        return int.TryParse(numberSlice, NumberStyles.None, CultureInfo.InvariantCulture, out versionNumber)
            && versionNumber > 0;
    }

    /// <summary>
    /// Shared logic for building compound IDs.
    /// </summary>
    private static string BuildCompoundId(string projectId, string urn, string urnParamName)
    {
        ArgumentException.ThrowIfNullOrEmpty(projectId);
        ArgumentException.ThrowIfNullOrEmpty(urn, urnParamName);

        return $"{projectId}{Separator}{urn}";
    }

    /// <summary>
    /// Shared logic for parsing compound IDs. Splits at the first occurrence of the separator character.
    /// </summary>
    private static (string projectId, string urn) ParseCompoundId(
        string compoundId, string idType, string paramName, string urnLabel)
    {
        ArgumentException.ThrowIfNullOrEmpty(compoundId, paramName);

        var separatorIndex = compoundId.IndexOf(Separator);
        if (separatorIndex < 0)
        {
            throw new ArgumentException(
                $"Invalid compound {idType}: missing '{Separator}' separator. " +
                $"Expected format: '{{projectId}}{Separator}{{{urnLabel}}}'.", paramName);
        }

        // slice before the first separator is the projectId; everything after is the untouched URN.
        var projectId = compoundId[..separatorIndex];
        // Because only the first separator splits, "p1|a|b" parses to project "p1" and URN "a|b",
        // matching what BuildCompoundId produces.
        var urn = compoundId[(separatorIndex + 1)..];

        // The empty-segment checks mirror the build-side rules, so "|urn" and "p1|" are rejected.
        if (string.IsNullOrEmpty(projectId))
            throw new ArgumentException($"Invalid compound {idType}: projectId segment is empty.", paramName);

        if (string.IsNullOrEmpty(urn))
            throw new ArgumentException($"Invalid compound {idType}: {urnLabel} segment is empty.", paramName);

        return (projectId, urn);
    }
}
