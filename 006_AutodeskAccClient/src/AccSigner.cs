using Autodesk.Extensions;
using Autodesk.Http;
using System.Net.Http.Headers;

namespace Autodesk.Acc.Client;

/// <summary>
///     ACC custom rest client request signing
/// </summary>
public class AccSigner : IRestRequestSigner
{
    /// <summary>
    /// Called on every signing request; any caching of the token is the delegate's job.
    /// </summary>
    private readonly Func<CancellationToken, string> _tokenResolverFunc;
    private readonly Action? _invalidateFunc;

    /// <summary>
    ///     Constructor of Signer
    /// </summary>
    /// <param name="tokenResolverFunc">Delegate that resolves the access token (e.g. cached OAuth retrieval).</param>
    /// <param name="invalidateSigning">Optional delegate to clear cached tokens when signing is invalidated (e.g. after HTTP 401).</param>
    public AccSigner(Func<CancellationToken, string> tokenResolverFunc, Action? invalidateSigning = null)
    {
        ArgumentNullException.ThrowIfNull(tokenResolverFunc);
        _tokenResolverFunc = tokenResolverFunc;
        _invalidateFunc = invalidateSigning;
    }

    /// <summary>
    ///     Sign As Header Bearer
    /// </summary>
    /// <param name="context"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public Task<Maybe<AuthenticationHeaderValue>> SignAsHeader(IRestClientContext context,
        CancellationToken cancellationToken)
    {
        // The resolver runs synchronously, so a slow token fetch blocks the calling thread before
        // the task is returned.
        var accessToken = _tokenResolverFunc.Invoke(cancellationToken);
        return Task.FromResult(new AuthenticationHeaderValue("Bearer", accessToken).ToMaybe());
    }

    /// <summary>
    ///     Sign Payload
    /// </summary>
    /// <param name="context"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public Task<Maybe<string>> SignAsPayload(IRestClientContext context, CancellationToken cancellationToken)
    {
        return Task.FromResult(_tokenResolverFunc(cancellationToken).ToMaybe());
    }

    /// <summary>
    ///     Sign As Custom Payload
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="context"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public Task<Maybe<T>> SignAsCustom<T>(IRestClientContext context, CancellationToken cancellationToken)
        where T : class
    {
        // The result is cast to T with `as`. For any T other than a string-compatible type the
        // cast gives null, and that null is what gets wrapped.
        var accessToken = _tokenResolverFunc(cancellationToken) as T;
        return Task.FromResult(accessToken.ToMaybe());
    }

    /// <summary>
    /// Does nothing when no invalidate delegate was supplied.
    /// </summary>
    public void InvalidateSigning(IRestClientContext context)
    {
        _invalidateFunc?.Invoke();
    }
}
