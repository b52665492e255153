/*
 * Logs a warning when the response seen after the inner pipeline finishes has status 429, with the
 * request name, request URI and formatted Retry-After value.
 */
using System.Net;
using Autodesk.Acc.Client;
using Autodesk.Http;
using Autodesk.Http.Pipeline;
using Microsoft.Extensions.Logging;

namespace Connectivity.Connector.DataAdapter.Acc
{
    /// <summary>
    /// Emits a single warning when the final response is HTTP 429 so diagnostics show throttling.
    /// </summary>
    internal sealed class AccAps429ResponseLoggingHandler : RestClientPipelineDelegatingHandler
    {
        internal const string AccDocsSurface = "AccDocs";

        private readonly ILogger _logger;

        public AccAps429ResponseLoggingHandler(ILogger logger)
        {
            ArgumentNullException.ThrowIfNull(logger);
            _logger = logger;
        }

        public override async Task InvokeAsync(IRestClientContext context, CancellationToken cancellationToken)
        {
            // The rest of the pipeline runs first, so the status checked below is the response
            // produced by the inner handlers. If that call throws, nothing is logged.
            await base.InvokeAsync(context, cancellationToken).ConfigureAwait(false);

            var response = context.ResponseContext?.HttpResponse;
            // A missing response context or response also returns here, because null never equals
            // TooManyRequests.
            if (response?.StatusCode != HttpStatusCode.TooManyRequests)
            {
                return;
            }

            // When warnings are disabled, this returns before the URI string and Retry-After text
            // are built.
            if (!_logger.IsEnabled(LogLevel.Warning))
            {
                return;
            }

            var request = context.RequestContext?.RequestName;
            var requestUri = context.RequestContext?.HttpRequest?.RequestUri;
            var retryAfterRaw = AccRetryAfterDiagnostics.FormatRetryAfterForLog(response.Headers.RetryAfter);

            // Null or empty fields are replaced with "(unknown)" or "(none)", so every structured
            // property always carries a value.
            _logger.LogWarning(
                "ACC APS returned HTTP 429. Surface={Surface}, RequestName={RequestName}, RequestUri={RequestUri}, RetryAfter={RetryAfter}",
                AccDocsSurface,
                string.IsNullOrEmpty(request) ? "(unknown)" : request,
                requestUri?.ToString() ?? "(unknown)",
                string.IsNullOrEmpty(retryAfterRaw) ? "(none)" : retryAfterRaw);
        }
    }
}
