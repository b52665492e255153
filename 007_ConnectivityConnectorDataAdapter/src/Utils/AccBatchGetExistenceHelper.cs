using Autodesk.Acc.Client.Entities.Objects;

namespace Connectivity.Connector.DataAdapter.Acc.Utils;

/// <summary>
/// Interprets a single-URN Forma <c>batch-get</c> response: a result row means the entity exists; an error row with
/// <see cref="ResourceNotExistCode"/> means it does not; any other per-item error fails loudly.
/// </summary>
internal static class AccBatchGetExistenceHelper
{
    public const string ResourceNotExistCode = "ERR_RESOURCE_NOT_EXIST";

    /// <summary>
    /// Expects results and errors from a lookup that includes this URN; URN matching is ordinal and
    /// case-sensitive.
    /// </summary>
    public static bool Evaluate<T>(
        string urn,
        IReadOnlyList<T> results,
        IReadOnlyList<AccBatchGetError> errors,
        Func<T, string> getUrn)
    {
        // A matching result wins even if error rows for the same URN are also present.
        if (results.Any(result => string.Equals(getUrn(result), urn, StringComparison.Ordinal)))
            return true;

        var rows = errors.Where(error => string.Equals(error.Urn, urn, StringComparison.Ordinal)).ToList();
        // No result and no error for the URN is treated as a broken response, not as "missing".
        if (rows.Count == 0)
            throw new InvalidOperationException(
                $"Forma batch-get returned no result and no error for URN '{urn}' — unexpected empty response.");

        // Returns false only when every error row for the URN is the not-exist code; any other
        // code throws.
        var nonNotExistError = rows.FirstOrDefault(error =>
            !string.Equals(error.Code, ResourceNotExistCode, StringComparison.Ordinal));
        if (nonNotExistError is not null)
            throw new InvalidOperationException(
                $"Forma batch-get failed for '{urn}': {nonNotExistError.Code} - {nonNotExistError.Title}: {nonNotExistError.Detail}");

        return false;
    }
}
