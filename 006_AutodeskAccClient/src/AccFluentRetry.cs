using Autodesk.Forge.Core;
using Autodesk.Http.DevPortal;
using Polly.Retry;

namespace Autodesk.Acc.Client;

/// <summary>
/// Maps <see cref="AccRetrySettings"/> onto Autodesk.Http.DevPortal / Polly retry options used by <c>AddClientDefaults</c>
/// (and the rest of <c>AddFluentRestClient</c>).
/// </summary>
public static class AccFluentRetry
{
    /// <summary>
    /// Copies ACC retry tuning into DevPortal options that map to Polly
    /// <see cref="RetryStrategyOptions"/> (<c>Min</c>, <c>Delta</c>, <c>Max</c>).
    /// </summary>
    public static void ApplyToDevPortal(AccRetrySettings src, ClientDefaultsRetryOptions dest)
    {
        ArgumentNullException.ThrowIfNull(src);
        ArgumentNullException.ThrowIfNull(dest);

        // Floors the first delay at 1 ms, so zero or negative input never yields a zero wait.
        var initial = Math.Max(0.001, src.InitialDelaySeconds);
        // Max is never below Min. For example, initial 5 s with max 2 s gives Max = 5 s.
        var maxDelay = Math.Max(initial, src.MaxDelaySeconds);
        dest.Min = TimeSpan.FromSeconds(initial);
        dest.Max = TimeSpan.FromSeconds(maxDelay);

        // A multiplier below 1 is treated as 1, so delays never shrink between retries.
        var multiplier = src.BackoffMultiplier < 1.0 ? 1.0 : src.BackoffMultiplier;
        var rawDelta = initial * multiplier;
        // Delta is the second wait, capped at Max. For example, 1 s × 2 = 2 s; with initial 40 s
        // and max 60 s, 80 s is capped to 60 s.
        dest.Delta = TimeSpan.FromSeconds(Math.Min(rawDelta, maxDelay));
    }
}
