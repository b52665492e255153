/*
 * Decides whether an exception means the concurrency gate turned work away. It walks each
 * exception's InnerException chain and matches either Polly's BulkheadRejectedException or an
 * InvalidOperationException whose message reports a full queue. IsConcurrencyGateFull is the only
 * non-private entry point.
 */
using Polly.Bulkhead;

namespace Autodesk.Acc.Client;

/// <summary>
/// Decides when an exception should be surfaced as an HTTP-shaped queue-full failure for ACC helper methods after a
/// per-surface bulkhead is enabled.
/// </summary>
internal static class AccSdkConcurrencyGateExceptionClassifier
{
    internal static bool IsConcurrencyGateFull(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);

        // For an AggregateException, the chain of each direct inner exception is searched, and the
        // aggregate's own Message is not tested.
        if (ex is AggregateException ae)
        {
            foreach (var inner in ae.InnerExceptions)
            {
                if (MatchesInExceptionChain(inner))
                {
                    return true;
                }
            }

            return false;
        }

        return MatchesInExceptionChain(ex);
    }

    private static bool MatchesInExceptionChain(Exception ex)
    {
        // Stops at the first match, or returns false once InnerException is null.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is BulkheadRejectedException)
            {
                return true;
            }

            if (current is InvalidOperationException ioe && IsLegacyQueueFullInvalidOperation(ioe))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsLegacyQueueFullInvalidOperation(InvalidOperationException ioe)
    {
        var message = ioe.Message;
        // Matching is a case-insensitive substring search, so a message such as "Bulkhead is FULL"
        // matches through the last clause.
        return message.Contains("queue is full", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("request queue is full", StringComparison.OrdinalIgnoreCase) ||
               (message.Contains("bulkhead", StringComparison.OrdinalIgnoreCase)
                && message.Contains("full", StringComparison.OrdinalIgnoreCase));
    }
}
