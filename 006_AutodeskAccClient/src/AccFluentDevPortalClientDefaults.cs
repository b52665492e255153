using Autodesk.Forge.Core;
using Autodesk.Http.CircuitBreaker;
using Autodesk.Http.DevPortal;
using Polly.Retry;

namespace Autodesk.Acc.Client;

/// <summary>
/// Maps <see cref="Options.AccDocs"/> settings to <see cref="ClientDefaultsOptions" /> for ACC when using
/// <c>AddFluentRestClient</c> with <c>AddClientDefaults</c>.
/// </summary>
public static class AccFluentDevPortalClientDefaults
{
    /// <summary>
    /// Builds client defaults from <paramref name="accOptions" /> for <see cref="IClient" />.
    /// </summary>
    public static ClientDefaultsOptions Build(Options accOptions)
    {
        ArgumentNullException.ThrowIfNull(accOptions);
        ArgumentNullException.ThrowIfNull(accOptions.AccDocs);

        var accDocs = accOptions.AccDocs;
        // Only the AccDocs surface's retry settings feed the client defaults; other surfaces are
        // not read here.
        var retryCount = accDocs.Retry.MaxRetryAttempts;

        var shouldRetry = accDocs.Retry.RespectRetryAfterHeader;
        // Retry-After is honored only when retries are enabled, so zero attempts never turns on
        // that flag.
        shouldRetry = shouldRetry && retryCount > 0;

        var directive = ClientDefaultsOptions.GetDefaultOptions(
            "IClient",
            null,
            retryCount > 0,
            shouldRetry);

        // With zero or negative attempts the defaults keep retry disabled and the delay tuning is
        // skipped.
        if (retryCount > 0)
        {
            directive.Retry.Retries = retryCount;
            AccFluentRetry.ApplyToDevPortal(accDocs.Retry, directive.Retry);
        }

        // Assigned after the retry setup, so the REST client options always come from accOptions
        // and never from the defaults.
        directive.RestClientOptions = accOptions.RestClientOptions;

        return directive;
    }
}
