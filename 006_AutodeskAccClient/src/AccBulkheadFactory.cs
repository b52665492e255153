using Microsoft.Extensions.Logging.Abstractions;
using Polly;
using Polly.Bulkhead;

namespace Autodesk.Acc.Client;

/// <summary>
/// Builds a Polly <see cref="AsyncBulkheadPolicy"/> from ACC client surface settings, or returns <see langword="null"/>
/// when bulkhead throttling is disabled (<see cref="AccClientSurfaceSettings.MaxParallelization"/> is zero).
/// </summary>
internal static class AccBulkheadFactory
{
    /// <summary>
    /// Creates a shared bulkhead policy for a client surface, or <see langword="null"/> if parallelization is disabled.
    /// </summary>
    /// <param name="settings">Surface settings (<see cref="AccClientSurfaceSettings.MaxParallelization"/>, <see cref="AccClientSurfaceSettings.MaxQueuingActions"/>).</param>
    /// <returns>A shared policy for the client surface built from <paramref name="settings"/>, or <see langword="null"/> when no limiting is applied.</returns>
    public static AsyncBulkheadPolicy? CreatePolicyIfEnabled(AccClientSurfaceSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Zero or a negative value turns throttling off, and callers then run actions without a
        // bulkhead.
        if (settings.MaxParallelization <= 0)
            return null;

        // A negative queue size is clamped to 0, so excess calls are rejected at once instead of
        // waiting for a slot.
        var maxQueuing = settings.MaxQueuingActions < 0 ? 0 : settings.MaxQueuingActions;
        return Policy.BulkheadAsync(
            settings.MaxParallelization,
            maxQueuing);
    }
}
