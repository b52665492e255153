/*
 * Runs a caller's async body through the per-surface Polly bulkhead when one is given, or directly
 * when it is null, and logs two kinds of failure. An HTTP 429 TooManyRequestsException is logged
 * and rethrown unchanged. A rejection recognised by AccSdkConcurrencyGateExceptionClassifier is
 * logged at most once per surface per cooldown and rethrown as an HttpRequestException that
 * carries the caller's message. The caller owns the dictionary of last log ticks, so sharing one
 * instance shares the cooldown.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using Autodesk.Forge.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Polly;
using Polly.Bulkhead;

namespace Autodesk.Acc.Client;

/// <summary>
/// Runs a SDK-specific async body through the per-surface bulkhead when configured, logging 429 and queue-full signals.
/// </summary>
internal static class AccSdkConcurrencyGateRunner
{
    /// <summary>
    /// Minimum gap, in milliseconds of Environment.TickCount64, between queue-full warnings for the
    /// same surface.
    /// </summary>
    internal const int QueueFullLogCooldownMs = 5_000;

    internal static async Task<T> ExecuteAsync<T>(
        AsyncBulkheadPolicy? bulkhead,
        string sdkSurface,
        string httpQueueFullMessage,
        Func<CancellationToken, Task<T>> action,
        CancellationToken cancellationToken,
        ILogger logger,
        ConcurrentDictionary<string, long> queueFullLogLastTickMs)
    {
        try
        {
            if (bulkhead is null)
            {
                return await action(cancellationToken).ConfigureAwait(false);
            }

            // The lambda forwards the token that the policy supplies, so cancellation reaches the
            // body whether it runs at once or after waiting in the queue.
            return await bulkhead.ExecuteAsync(async ct => await action(ct).ConfigureAwait(false), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TooManyRequestsException ex)
        {
            LogSdk429(sdkSurface, ex, logger);
            throw;
        }
        catch (Exception ex) when (AccSdkConcurrencyGateExceptionClassifier.IsConcurrencyGateFull(ex))
        {
            LogSdkQueueFullThrottled(sdkSurface, ex, logger, queueFullLogLastTickMs);
            throw new HttpRequestException(httpQueueFullMessage, ex);
        }
    }

    private static void LogSdk429(string sdkSurface, TooManyRequestsException ex, ILogger logger)
    {
        if (!logger.IsEnabled(LogLevel.Warning))
        {
            return;
        }

        var retryFormatted = AccRetryAfterDiagnostics.FormatRetryAfterForLog(ex.RetryAfter);
        logger.LogWarning(
            ex,
            "ACC APS returned HTTP 429. Surface={Surface}, Message={Message}, RetryAfter={RetryAfter}",
            sdkSurface,
            ex.Message,
            string.IsNullOrEmpty(retryFormatted) ? "(none)" : retryFormatted);
    }

    private static void LogSdkQueueFullThrottled(
        string sdkSurface,
        Exception ex,
        ILogger logger,
        ConcurrentDictionary<string, long> queueFullLogLastTickMs)
    {
        if (!logger.IsEnabled(LogLevel.Warning))
        {
            return;
        }

        var now = Environment.TickCount64;
        // Example: a warning at tick 10_000 suppresses further warnings for the same surface until
        // tick 15_000, and a surface with no entry yet always logs.
        if (queueFullLogLastTickMs.TryGetValue(sdkSurface, out var last)
            && now - last < QueueFullLogCooldownMs)
        {
            return;
        }

        queueFullLogLastTickMs[sdkSurface] = now;
        logger.LogWarning(
            ex,
            "ACC {SdkSurface} SDK concurrency gate rejected work (queue full). Request URIs and tokens are not logged.",
            sdkSurface);
    }
}
