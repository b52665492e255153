// Stand-in for the maker's SDK manager and core libraries (Autodesk.SDKManager, Autodesk.Forge.Core),
// which no registry serves. The service address comes from the APS_BASE_ADDRESS environment
// variable, which points at this machine (default https://127.0.0.1/).
using System.Net.Http.Headers;

namespace Autodesk.SDKManager
{
    public enum AdskEnvironment
    {
        Prd,
        Stg
    }

    public interface IAuthenticationProvider
    {
        Task<string> GetAccessToken(IEnumerable<string>? scopes = null);
    }

    public class ApsConfiguration
    {
        public ApsConfiguration(AdskEnvironment environment)
        {
            Environment = environment;
            BaseAddress = new Uri(System.Environment.GetEnvironmentVariable("APS_BASE_ADDRESS") ?? "https://127.0.0.1/");
        }

        public AdskEnvironment Environment { get; }

        public Uri BaseAddress { get; }
    }

    public class SDKManager
    {
        internal SDKManager(ApsConfiguration configuration)
        {
            ApsConfiguration = configuration;
            HttpClient = new HttpClient { BaseAddress = configuration.BaseAddress };
        }

        public ApsConfiguration ApsConfiguration { get; }

        public HttpClient HttpClient { get; }

        /// <summary>
        /// Sends a request signed with the provider's token; 429 becomes TooManyRequestsException and
        /// any other failure the given exception.
        /// </summary>
        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, IAuthenticationProvider authentication,
            Func<HttpResponseMessage, Exception> failure)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await authentication.GetAccessToken().ConfigureAwait(false));
            var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            if ((int)response.StatusCode == 429)
                throw new Forge.Core.TooManyRequestsException(response);
            if (!response.IsSuccessStatusCode)
                throw failure(response);
            return response;
        }
    }

    public class SdkManagerBuilder
    {
        private ApsConfiguration? _configuration;

        public static SdkManagerBuilder Create() => new();

        public SdkManagerBuilder Add(ApsConfiguration configuration)
        {
            _configuration = configuration;
            return this;
        }

        public SDKManager Build() => new(_configuration ?? new ApsConfiguration(AdskEnvironment.Prd));
    }
}

namespace Autodesk.Forge.Core
{
    /// <summary>HTTP 429 from the service, with the wait it asked for.</summary>
    public class TooManyRequestsException : HttpRequestException
    {
        public TooManyRequestsException(HttpResponseMessage response)
            : base($"Too many requests: {response.RequestMessage?.Method} {response.RequestMessage?.RequestUri}", null, response.StatusCode)
        {
            HttpResponseMessage = response;
            var retryAfter = response.Headers.RetryAfter;
            RetryAfter = retryAfter?.Delta ?? (retryAfter?.Date - DateTimeOffset.UtcNow);
        }

        public HttpResponseMessage HttpResponseMessage { get; }

        public TimeSpan? RetryAfter { get; }
    }
}
