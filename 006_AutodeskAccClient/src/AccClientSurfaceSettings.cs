namespace Autodesk.Acc.Client;

/// <summary>
/// Configuration for an API surface of the ACC client: throttling (bulkhead) and retry policy for that surface.
/// </summary>
public sealed class AccClientSurfaceSettings
{
    /// <summary>
    /// Maximum concurrent actions on this client surface.
    /// </summary>
    /// <remarks>
    /// Must be a non-negative integer. Set to <c>0</c> to disable bulkhead throttling for this surface.
    /// </remarks>
    public int MaxParallelization { get; set; } = 10;

    /// <summary>
    /// Maximum number of SDK calls queued waiting for a concurrency slot on this surface.
    /// </summary>
    /// <remarks>
    /// Must be zero or greater. Applied only when <see cref="MaxParallelization"/> is positive.
    /// </remarks>
    public int MaxQueuingActions { get; set; } = 12000;

    /// <summary>
    /// Retry policy for transient ACC APS failures on this surface.
    /// </summary>
    public AccRetrySettings Retry { get; set; } = new();
}
