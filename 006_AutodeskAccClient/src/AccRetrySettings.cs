namespace Autodesk.Acc.Client;

/// <summary>
/// Retry configuration for a single ACC client API surface (applies to that surface only; shared by all
/// resolvers for that surface).
/// </summary>
public sealed class AccRetrySettings
{
    /// <summary>
    /// Neutral defaults: <c>MaxRetryAttempts = 3</c>, <c>InitialDelaySeconds = 1.0</c>, <c>BackoffMultiplier = 2.0</c>,
    /// <c>JitterMaxSeconds = 0.0</c>, <c>MaxDelaySeconds = 60.0</c>, <c>RespectRetryAfterHeader = true</c>.
    /// Not a registered <see cref="IClientFactory"/> default; register this instance (or your own <see cref="AccRetrySettings"/>) on each
    /// surface's <see cref="AccClientSurfaceSettings.Retry"/> when you want a specific retry profile.
    /// </summary>
    public static AccRetrySettings Default { get; } = new();

    /// <summary>
    /// Maximum retry attempts after the initial try (not counting the first attempt).
    /// </summary>
    /// <remarks>
    /// Must be zero or greater. Disables the HTTP retry pipeline when zero.
    /// </remarks>
    public int MaxRetryAttempts { get; set; } = 3;

    /// <summary>
    /// Whether to honor <c>Retry-After</c> when deriving retry timing for the failed response.
    /// </summary>
    public bool RespectRetryAfterHeader { get; set; } = true;

    /// <summary>
    /// First retry wait, before any <c>Retry-After</c> or jitter.
    /// </summary>
    /// <remarks>
    /// Coerced to at least 1 ms when building the policy. See
    /// <see cref="ClientDefaultsRetryOptions.Min"/>.
    /// </remarks>
    public double InitialDelaySeconds { get; set; } = 1;

    /// <summary>
    /// Growth factor between successive retry waits.
    /// </summary>
    /// <remarks>
    /// See <see cref="ClientDefaultsRetryOptions.Delta"/>.
    /// </remarks>
    public double BackoffMultiplier { get; set; } = 2;

    /// <summary>
    /// Random extra delay per retry, in seconds, up to this maximum.
    /// </summary>
    public double JitterMaxSeconds { get; set; }

    /// <summary>
    /// Cap for the maximum retry backoff duration (after multiplier).
    /// </summary>
    /// <remarks>
    /// See <see cref="ClientDefaultsRetryOptions.Max"/>.
    /// </remarks>
    public double MaxDelaySeconds { get; set; } = 60;
}
