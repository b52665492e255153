namespace Autodesk.Acc.Client.Providers
{
    /// <summary>
    /// An authentication provider that dynamically resolves the access token on-demand.
    /// Useful for environments where the token may expire or be updated outside the SDK
    /// (e.g. refreshed by a parent process, host application, or a custom token service).
    /// Uses a synchronous provider delegate — best for environments where token retrieval
    /// is fast and non-blocking (e.g., an in-memory or pre-loaded token provider).
    /// </summary>
    public class DynamicAuthenticationProvider : IAuthenticationProvider
    {
        /// <summary>
        /// Called on every token request, so its cost is paid per authenticated call.
        /// </summary>
        private readonly Func<string> _tokenProvider;

        /// <summary>
        /// Initialises a new instance of <see cref="DynamicAuthenticationProvider"/>.
        /// </summary>
        /// <param name="tokenProvider">
        /// A delegate that returns the current access token string.
        /// Called on every authenticated request — ensure it is non-blocking and returns
        /// the token without triggering any long-running or network operation.
        /// </param>
        public DynamicAuthenticationProvider(Func<string> tokenProvider)
        {
            _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        }

        /// <inheritdoc />
        public async Task<string> GetAccessToken(IEnumerable<string>? scopes = null)
        {
            return await Task.FromResult(_tokenProvider());
        }
    }
}
