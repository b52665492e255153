using System.Globalization;
using System.Net.Http.Headers;

namespace Autodesk.Acc.Client;

/// <summary>
/// Copies <c>Retry-After</c> for diagnostics only (e.g. <see cref="IAccSdkRetryEventHint"/>). Uses invariant /
/// round-trip formatting where applicable; does not log full response bodies.
/// </summary>
internal static class AccRetryAfterDiagnostics
{
    /// <summary>
    /// Short suffix for logs: <c>" Retry-After=45s"</c> or empty.
    /// </summary>
    internal static string FormatRetryAfterResponseHint(HttpResponseMessage http)
    {
        var s = FormatRetryAfterForLog(http.Headers.RetryAfter);
        return string.IsNullOrEmpty(s) ? string.Empty : " Retry-After=" + s;
    }

    internal static string FormatRetryAfterForLog(RetryConditionHeaderValue? retryAfter)
    {
        // A relative Retry-After takes precedence over an absolute date.
        if (retryAfter?.Delta is { } delta)
        {
            return FormatDurationForLog(delta);
        }

        if (retryAfter?.Date is { } date)
        {
            // Dates are logged in UTC round-trip form, so the output does not depend on the host
            // time zone or culture.
            return date.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
        }

        return string.Empty;
    }

    internal static string FormatRetryAfterForLog(TimeSpan? retryAfter)
    {
        if (retryAfter is not { } ts)
        {
            return string.Empty;
        }

        return FormatDurationForLog(ts);
    }

    private static string FormatDurationForLog(TimeSpan delta)
    {
        // Zero or negative delays log as "0s" rather than a negative number.
        if (delta <= TimeSpan.Zero)
        {
            return "0s";
        }

        // Durations under a second use milliseconds. For example, 250 ms logs as "250ms" and 1.5 s
        // logs as "1.5s".
        if (delta < TimeSpan.FromSeconds(1))
        {
            return delta.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture) + "ms";
        }

        return delta.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture) + "s";
    }
}
