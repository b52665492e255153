/*
 * Limits concurrent calls per request name by running the rest of the pipeline inside a Polly
 * bulkhead for that name. Bulkheads are created on first use and cached in a concurrent
 * dictionary, so all calls with the same name share one set of slots and one queue. When a
 * bulkhead rejects a call, a warning is logged at most once per cooldown for that name. The
 * rejection is then rethrown as an HttpRequestException.
 */
using System.Net;
using System.Collections.Concurrent;
using Autodesk.Http;
using Autodesk.Http.Pipeline;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Bulkhead;

namespace Connectivity.Connector.DataAdapter.Acc
{
    internal sealed class AccFluentBulkheadHandler : RestClientPipelineDelegatingHandler
    {
        /// <summary>
        /// Minimum gap between queue-full warnings for one request name. For example, rejections at
        /// 0 ms and 3000 ms log once, and a rejection at 5000 ms logs again.
        /// </summary>
        private const int QueueFullLogCooldownMs = 5000;
        /// <summary>
        /// Holds one bulkhead per request name, kept for the lifetime of the handler.
        /// </summary>
        private readonly ConcurrentDictionary<string, AsyncBulkheadPolicy> _rateLimitPolicies;
        private readonly int _maxParallelization;
        private readonly int _maxQueuingActions;
        private readonly ILogger? _logger;
        /// <summary>
        /// Stores the Environment.TickCount64 value at which each name last logged a queue-full
        /// warning.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _queueFullLogLastTickMs = new(StringComparer.Ordinal);

        /// <summary>
        /// Constructs an AccFluentBulkheadHandler instance for client-side rate limiting.
        /// </summary>
        /// <param name="maxParallelization">Maximum concurrent in-flight requests per rate-limit key.</param>
        /// <param name="maxQueuingActions">Maximum queued actions per rate-limit key.</param>
        public AccFluentBulkheadHandler(int maxParallelization, int maxQueuingActions, ILogger? logger = null)
        {
            _rateLimitPolicies = new ConcurrentDictionary<string, AsyncBulkheadPolicy>(StringComparer.Ordinal);
            _maxParallelization = maxParallelization;
            _maxQueuingActions = maxQueuingActions;
            _logger = logger;
        }

        /// <inheritdoc/>
        public override async Task InvokeAsync(IRestClientContext context, CancellationToken cancellationToken)
        {
            // Null or empty request names all map to "(unknown)" and so share a single bulkhead.
            string requestKey = string.IsNullOrEmpty(context.RequestContext.RequestName)
                ? "(unknown)"
                : context.RequestContext.RequestName;

            var policy = GetRateLimitPolicy(requestKey);
            try
            {
                // The token that Polly passes into the lambda is forwarded to the inner pipeline,
                // so cancellation reaches the call whether it is queued or running.
                await policy.ExecuteAsync(async (ct) =>
                {
                    await base.InvokeAsync(context, ct).ConfigureAwait(false);
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (BulkheadRejectedException ex)
            {
                LogQueueFullThrottled(requestKey, ex);
                // Callers see an HttpRequestException instead of the Polly rejection, which is
                // kept as the inner exception.
                throw new HttpRequestException($"Request queue is full {HttpStatusCode.ServiceUnavailable}", ex);
            }
        }

        /// <summary>
        /// WARNING-level: bulkhead is rejecting new calls because this surface is at capacity (max parallelization
        /// + max queuing actions). Throttled per rate-limit key.
        /// </summary>
        private void LogQueueFullThrottled(string requestName, Exception ex)
        {
            if (_logger == null || !_logger.IsEnabled(LogLevel.Warning))
            {
                return;
            }

            var name = string.IsNullOrEmpty(requestName) ? "(unknown)" : requestName;
            var nowTick = Environment.TickCount64;
            // TickCount64 is monotonic, so this difference is the elapsed milliseconds since the
            // last warning for this name.
            if (_queueFullLogLastTickMs.TryGetValue(name, out var lastLogTick) && nowTick - lastLogTick < QueueFullLogCooldownMs)
            {
                return;
            }

            _queueFullLogLastTickMs[name] = nowTick;
            _logger.LogWarning(
                ex,
                "ACC Fluent REST bulkhead rejected a request (queue full or concurrency limit). RequestName={RequestName}, MaxParallelization={MaxParallelization}, MaxQueuingActions={MaxQueuingActions}",
                name,
                _maxParallelization,
                _maxQueuingActions);
        }

        private AsyncBulkheadPolicy GetRateLimitPolicy(string key)
        {
            // Under contention GetOrAdd may run the factory more than once, but only one stored
            // policy is returned for the key.
            return _rateLimitPolicies.GetOrAdd(key, _ =>
            {
                // A negative queue size is clamped to zero, which means no waiting: once
                // maxParallelization calls are in flight, further calls are rejected immediately.
                var queue = _maxQueuingActions < 0 ? 0 : _maxQueuingActions;
                return Policy.BulkheadAsync(_maxParallelization, queue);
            });
        }
    }
}
