// Stand-in for the maker's HTTP libraries (Autodesk.Http*), which no registry serves: a fluent REST
// client over HttpClient with a pipeline of handlers (request info, signing, retry, send), and the
// client-factory helpers that the cloud client registers itself with.
using System.Net;
using System.Net.Http.Headers;
using Autodesk.Extensions;
using Autodesk.Extensions.Json.Serialization;
using Autodesk.Http.CircuitBreaker;
using Autodesk.Http.Fluent;
using Autodesk.Http.Fluent.Implementation;
using Autodesk.Http.Pipeline;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Newtonsoft.Json;

namespace Autodesk.Http
{
    public static class HeaderNames
    {
        public const string Accept = "Accept";
        public const string RequestId = "x-request-id";
    }

    public class UriFragment
    {
        public string Scheme { get; set; } = "https";
        /// <summary>Host name, with ":port" when not the scheme's default.</summary>
        public string Host { get; set; } = "";
    }

    public class AuthorizationOptions
    {
        public IRestRequestSigner? CustomSigner { get; set; }
    }

    public class RestClientOptions
    {
        public UriFragment Host { get; set; } = new();
        public AuthorizationOptions Authorization { get; set; } = new();
        /// <summary>Run on the pipeline before a client is built, to add or move handlers.</summary>
        public List<Action<IRestClientPipelineBuilder, IServiceProvider>> PipelineModifiers { get; } = new();
    }

    public interface IRestRequestSigner
    {
        Task<Maybe<AuthenticationHeaderValue>> SignAsHeader(IRestClientContext context, CancellationToken cancellationToken);
        Task<Maybe<string>> SignAsPayload(IRestClientContext context, CancellationToken cancellationToken);
        Task<Maybe<T>> SignAsCustom<T>(IRestClientContext context, CancellationToken cancellationToken) where T : class;
        void InvalidateSigning(IRestClientContext context);
    }

    public class RequestContext
    {
        public string RequestName { get; set; } = "";
        /// <summary>Makes a fresh message for each attempt.</summary>
        public Func<HttpRequestMessage> CreateRequest { get; set; } = () => new HttpRequestMessage();
        /// <summary>The message of the latest attempt.</summary>
        public HttpRequestMessage? HttpRequest { get; set; }
        public AuthenticationHeaderValue? Authorization { get; set; }
        public string? RequestId { get; set; }
    }

    public class ResponseContext
    {
        public HttpResponseMessage? HttpResponse { get; set; }
    }

    public interface IRestClientContext
    {
        RequestContext RequestContext { get; }
        ResponseContext ResponseContext { get; }
        RestClientOptions Options { get; }
    }

    internal sealed class RestClientContext(RestClientOptions options) : IRestClientContext
    {
        public RequestContext RequestContext { get; } = new();
        public ResponseContext ResponseContext { get; } = new();
        public RestClientOptions Options { get; } = options;
    }

    public interface IFluentRestClientFactory
    {
        IFluentRestClient Create(IRestClientPipelineBuilder builder, RestClientOptions options);
    }

    internal sealed class FluentRestClientFactory : IFluentRestClientFactory
    {
        public IFluentRestClient Create(IRestClientPipelineBuilder builder, RestClientOptions options)
            => new FluentRestClient(builder.Build(), options);
    }

    public static class HttpContentExtensions
    {
        /// <summary>The body as T; an empty body gives default.</summary>
        public static async Task<T?> ReadAsAsync<T>(this HttpContent content, JsonSerializerSettings settings)
        {
            var text = await content.ReadAsStringAsync().ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(text) ? default : JsonConvert.DeserializeObject<T>(text, settings);
        }
    }

    public static class RestClientServiceCollectionExtensions
    {
        public static IServiceCollection AddRestClient(this IServiceCollection services)
        {
            services.TryAddSingleton<IFluentRestClientFactory, FluentRestClientFactory>();
            services.TryAddSingleton<IJsonSerializationSettingsProvider, JsonSerializationSettingsProvider>();
            return services;
        }
    }
}

namespace Autodesk.Http.Pipeline
{
    /// <summary>One step of the pipeline; the base passes the call on to the next step.</summary>
    public abstract class RestClientPipelineDelegatingHandler
    {
        internal RestClientPipelineDelegatingHandler? Next { get; set; }

        public virtual Task InvokeAsync(IRestClientContext context, CancellationToken cancellationToken)
            => Next?.InvokeAsync(context, cancellationToken) ?? Task.CompletedTask;
    }

    /// <summary>Gives each request an id, sent as a header on every attempt.</summary>
    public sealed class RequestInfoHandler : RestClientPipelineDelegatingHandler
    {
        public override Task InvokeAsync(IRestClientContext context, CancellationToken cancellationToken)
        {
            context.RequestContext.RequestId = Guid.NewGuid().ToString("N");
            return base.InvokeAsync(context, cancellationToken);
        }
    }

    /// <summary>Signs the request with the options' signer; a 401 invalidates the signing.</summary>
    public sealed class AuthorizationHandler : RestClientPipelineDelegatingHandler
    {
        public override async Task InvokeAsync(IRestClientContext context, CancellationToken cancellationToken)
        {
            var signer = context.Options.Authorization.CustomSigner;
            if (signer != null)
            {
                var header = await signer.SignAsHeader(context, cancellationToken).ConfigureAwait(false);
                context.RequestContext.Authorization = header.Value;
            }
            await base.InvokeAsync(context, cancellationToken).ConfigureAwait(false);
            if (signer != null && context.ResponseContext.HttpResponse?.StatusCode == HttpStatusCode.Unauthorized)
                signer.InvalidateSigning(context);
        }
    }

    /// <summary>
    /// Retries transient failures (HTTP 408, 429, 5xx and failed sends): the first wait is Min, the
    /// second Delta, each later one grows by Delta/Min, all capped at Max; a Retry-After is honoured
    /// when asked.
    /// </summary>
    public sealed class RetryHandler(DevPortal.ClientDefaultsRetryOptions retry, bool respectRetryAfter) : RestClientPipelineDelegatingHandler
    {
        public override async Task InvokeAsync(IRestClientContext context, CancellationToken cancellationToken)
        {
            for (var attempt = 0; ; attempt++)
            {
                Exception? failure = null;
                try
                {
                    await base.InvokeAsync(context, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException ex) when (attempt < retry.Retries)
                {
                    failure = ex;
                }
                var status = context.ResponseContext.HttpResponse?.StatusCode;
                var transient = failure != null || status == HttpStatusCode.RequestTimeout
                    || status == HttpStatusCode.TooManyRequests || (int?)status >= 500;
                if (!transient || attempt >= retry.Retries)
                    return;
                await Task.Delay(Delay(attempt, failure == null ? context.ResponseContext.HttpResponse : null), cancellationToken).ConfigureAwait(false);
            }
        }

        internal TimeSpan Delay(int attempt, HttpResponseMessage? response)
        {
            var retryAfter = response?.Headers.RetryAfter;
            var asked = retryAfter?.Delta ?? (retryAfter?.Date - DateTimeOffset.UtcNow);
            if (respectRetryAfter && asked is { } wait)
                return wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
            var growth = retry.Min > TimeSpan.Zero ? retry.Delta / retry.Min : 1;
            var seconds = attempt == 0 ? retry.Min.TotalSeconds : retry.Delta.TotalSeconds * Math.Pow(growth, attempt - 1);
            return TimeSpan.FromSeconds(Math.Min(seconds, retry.Max.TotalSeconds));
        }
    }

    /// <summary>The last step: sends the attempt's message and keeps the response.</summary>
    public sealed class HttpHandler(HttpClient httpClient) : RestClientPipelineDelegatingHandler
    {
        public override async Task InvokeAsync(IRestClientContext context, CancellationToken cancellationToken)
        {
            var request = context.RequestContext.CreateRequest();
            request.Headers.Authorization = context.RequestContext.Authorization;
            if (context.RequestContext.RequestId != null)
                request.Headers.TryAddWithoutValidation(HeaderNames.RequestId, context.RequestContext.RequestId);
            context.RequestContext.HttpRequest = request;
            context.ResponseContext.HttpResponse = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }

    public interface IRestClientPipelineBuilder
    {
        IRestClientPipelineBuilder AddHandlerAfter<T>(RestClientPipelineDelegatingHandler handler) where T : RestClientPipelineDelegatingHandler;
        IRestClientPipelineBuilder AddHandlerBefore<T>(RestClientPipelineDelegatingHandler handler) where T : RestClientPipelineDelegatingHandler;
        RestClientPipelineDelegatingHandler Build();
    }

    public sealed class RestClientPipelineBuilder(IEnumerable<RestClientPipelineDelegatingHandler> handlers) : IRestClientPipelineBuilder
    {
        private readonly List<RestClientPipelineDelegatingHandler> _handlers = handlers.ToList();

        public IRestClientPipelineBuilder AddHandlerAfter<T>(RestClientPipelineDelegatingHandler handler) where T : RestClientPipelineDelegatingHandler
        {
            _handlers.Insert(IndexOf<T>() + 1, handler);
            return this;
        }

        public IRestClientPipelineBuilder AddHandlerBefore<T>(RestClientPipelineDelegatingHandler handler) where T : RestClientPipelineDelegatingHandler
        {
            _handlers.Insert(IndexOf<T>(), handler);
            return this;
        }

        private int IndexOf<T>()
        {
            var index = _handlers.FindIndex(h => h is T);
            return index >= 0 ? index : throw new InvalidOperationException($"The pipeline has no {typeof(T).Name}.");
        }

        public RestClientPipelineDelegatingHandler Build()
        {
            for (var i = 0; i < _handlers.Count - 1; i++)
                _handlers[i].Next = _handlers[i + 1];
            return _handlers[0];
        }
    }
}

namespace Autodesk.Http.Fluent
{
    public interface IExtendableFluentRestClient
    {
        ISelectMethod BuildRequest(string requestName);
    }

    public interface IFluentRestClient : IExtendableFluentRestClient, IDisposable
    {
    }

    public interface ISelectMethod
    {
        IBuildPath GET { get; }
        IBuildPath POST { get; }
        IBuildPath PATCH { get; }
        IBuildPath DELETE { get; }
    }

    public interface IBuildPath
    {
        IBuildPath AddPathFragment(string fragment);
        IBuildPath QueryItem(string name, object value);
        IInvoke SendingNoBody { get; }
        IInvoke SendingBody(Func<HttpContent> content);
    }

    public interface IInvoke
    {
        IInvoke WithHeader(string name, string value);
        IInvoke WithExceptionOnFailure(IExceptionMarshaller marshaller);
        Task SendAsync(CancellationToken cancellationToken = default);
        Task<TResponse> SendAsync<TResponse>(IResponseMarshaller<TResponse> marshaller, CancellationToken cancellationToken = default);
    }

    public interface IResponseMarshaller<TResponse>
    {
        Task<TResponse> MarshalAsync(HttpResponseMessage response, CancellationToken cancellationToken);
    }

    public class JsonResponse<T>
    {
        public HttpStatusCode StatusCode { get; set; }
        public T? Body { get; set; }
    }

    internal sealed class FluentRestClient(RestClientPipelineDelegatingHandler pipeline, RestClientOptions options) : IFluentRestClient
    {
        public ISelectMethod BuildRequest(string requestName) => new FluentRequest(this, requestName);

        internal async Task<HttpResponseMessage> SendAsync(FluentRequest request, CancellationToken cancellationToken)
        {
            var context = new RestClientContext(options);
            context.RequestContext.RequestName = request.Name;
            var uri = new Uri($"{options.Host.Scheme}://{options.Host.Host}/{string.Join("/", request.Path)}"
                + (request.Query.Count > 0 ? "?" + string.Join("&", request.Query) : ""));
            context.RequestContext.CreateRequest = () =>
            {
                var message = new HttpRequestMessage(request.Method, uri) { Content = request.Content?.Invoke() };
                foreach (var (name, value) in request.Headers)
                    message.Headers.TryAddWithoutValidation(name, value);
                return message;
            };
            await pipeline.InvokeAsync(context, cancellationToken).ConfigureAwait(false);
            var response = context.ResponseContext.HttpResponse!;
            if (!response.IsSuccessStatusCode)
                throw request.ExceptionMarshaller != null
                    ? await request.ExceptionMarshaller.GetException(response).ConfigureAwait(false)
                    : new FluentRestException(response, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase} for {request.Name}");
            return response;
        }

        public void Dispose()
        {
        }
    }

    internal sealed class FluentRequest(FluentRestClient client, string name) : ISelectMethod, IBuildPath, IInvoke
    {
        internal string Name { get; } = name;
        internal HttpMethod Method { get; private set; } = HttpMethod.Get;
        internal List<string> Path { get; } = new();
        internal List<string> Query { get; } = new();
        internal List<(string, string)> Headers { get; } = new();
        internal Func<HttpContent>? Content { get; private set; }
        internal IExceptionMarshaller? ExceptionMarshaller { get; private set; }

        private IBuildPath With(HttpMethod method)
        {
            Method = method;
            return this;
        }

        public IBuildPath GET => With(HttpMethod.Get);
        public IBuildPath POST => With(HttpMethod.Post);
        public IBuildPath PATCH => With(HttpMethod.Patch);
        public IBuildPath DELETE => With(HttpMethod.Delete);

        public IBuildPath AddPathFragment(string fragment)
        {
            Path.Add(fragment.Trim('/'));
            return this;
        }

        public IBuildPath QueryItem(string name, object value)
        {
            Query.Add(Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""));
            return this;
        }

        public IInvoke SendingNoBody => this;

        public IInvoke SendingBody(Func<HttpContent> content)
        {
            Content = content;
            return this;
        }

        public IInvoke WithHeader(string name, string value)
        {
            Headers.Add((name, value));
            return this;
        }

        public IInvoke WithExceptionOnFailure(IExceptionMarshaller marshaller)
        {
            ExceptionMarshaller = marshaller;
            return this;
        }

        public async Task SendAsync(CancellationToken cancellationToken = default)
            => (await client.SendAsync(this, cancellationToken).ConfigureAwait(false)).Dispose();

        public async Task<TResponse> SendAsync<TResponse>(IResponseMarshaller<TResponse> marshaller, CancellationToken cancellationToken = default)
        {
            using var response = await client.SendAsync(this, cancellationToken).ConfigureAwait(false);
            return await marshaller.MarshalAsync(response, cancellationToken).ConfigureAwait(false);
        }
    }
}

namespace Autodesk.Http.Fluent.Implementation
{
    public class FluentRestException : HttpRequestException
    {
        public FluentRestException(HttpStatusCode statusCode, string message) : base(message, null, statusCode)
        {
        }

        public FluentRestException(HttpResponseMessage response, string message) : this(response, message, (Exception?)null)
        {
        }

        public FluentRestException(HttpResponseMessage response, string message, string? errorCode) : this(response, message, (Exception?)null)
        {
            Code = errorCode;
        }

        public FluentRestException(HttpResponseMessage response, string message, Exception? innerException)
            : base(message, innerException, response.StatusCode)
        {
            Response = response;
        }

        public HttpResponseMessage? Response { get; }

        public string? Code { get; }
    }

    public interface IExceptionMarshaller
    {
        Task<FluentRestException> GetException(HttpResponseMessage http);
    }

    /// <summary>Reads a JSON body into a JsonResponse; subclasses choose how.</summary>
    public class JsonResponseMarshaller<T> : IResponseMarshaller<JsonResponse<T>>
    {
        async Task<JsonResponse<T>> IResponseMarshaller<JsonResponse<T>>.MarshalAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            var output = new JsonResponse<T> { StatusCode = response.StatusCode };
            await MarshalAsync(output, response, cancellationToken).ConfigureAwait(false);
            return output;
        }

        protected virtual async Task MarshalAsync(JsonResponse<T> output, HttpResponseMessage input, CancellationToken ct)
            => output.Body = await input.Content.ReadAsAsync<T>(new JsonSerializerSettings()).ConfigureAwait(false);
    }
}

namespace Autodesk.Http.CircuitBreaker
{
    /// <summary>Circuit-breaker settings for a client; none of the callers sets one.</summary>
    public class CircuitBreakerOptions
    {
    }
}

namespace Autodesk.Http.DevPortal
{
    public class ClientDefaultsRetryOptions
    {
        public int Retries { get; set; }
        public TimeSpan Min { get; set; } = TimeSpan.FromSeconds(1);
        public TimeSpan Delta { get; set; } = TimeSpan.FromSeconds(2);
        public TimeSpan Max { get; set; } = TimeSpan.FromSeconds(60);
    }

    public class ClientDefaultsOptions
    {
        public string ClientName { get; set; } = "";
        public CircuitBreakerOptions? CircuitBreaker { get; set; }
        public ClientDefaultsRetryOptions Retry { get; set; } = new();
        public bool RespectRetryAfter { get; set; }
        public RestClientOptions? RestClientOptions { get; set; }

        /// <summary>Defaults for a named client: three retries when retrying is on, none otherwise.</summary>
        public static ClientDefaultsOptions GetDefaultOptions(string clientName, CircuitBreakerOptions? circuitBreaker, bool retry, bool respectRetryAfter)
            => new()
            {
                ClientName = clientName,
                CircuitBreaker = circuitBreaker,
                Retry = new ClientDefaultsRetryOptions { Retries = retry ? 3 : 0 },
                RespectRetryAfter = respectRetryAfter
            };
    }

    public interface IOAuth2ClientFactory<out T>
    {
        T Create(ClientDefaultsOptions defaults);
    }

    /// <summary>
    /// Builds the default pipeline from the client defaults, lets the options' modifiers change it,
    /// then asks the subclass for the client.
    /// </summary>
    public abstract class OAuth2ClientFactoryBase<T> : IOAuth2ClientFactory<T>
    {
        private readonly IServiceProvider _services;
        private readonly bool _reuseClient;
        private T? _client;

        /// <param name="reuseClient">true hands out one client for every Create; false builds one each time.</param>
        protected OAuth2ClientFactoryBase(IServiceProvider services, bool reuseClient)
        {
            _services = services;
            _reuseClient = reuseClient;
        }

        public T Create(ClientDefaultsOptions defaults)
        {
            if (_reuseClient && _client is not null)
                return _client;
            var options = defaults.RestClientOptions ?? new RestClientOptions();
            var builder = new RestClientPipelineBuilder(new RestClientPipelineDelegatingHandler[]
            {
                new RequestInfoHandler(),
                new AuthorizationHandler(),
                new RetryHandler(defaults.Retry, defaults.RespectRetryAfter),
                new HttpHandler(new HttpClient())
            });
            foreach (var modify in options.PipelineModifiers)
                modify(builder, _services);
            return _client = CreateBare(options, builder);
        }

        public abstract T CreateBare(RestClientOptions options, IRestClientPipelineBuilder builder);
    }

    public static class OAuth2ClientServiceCollectionExtensions
    {
        /// <summary>Registers TClient as made by the registered TFactory from the defaults the callback gives.</summary>
        public static IServiceCollection AddOAuth2ClientWithDefaults<TClient, TFactory>(this IServiceCollection services,
            Func<IServiceProvider, ClientDefaultsOptions> defaults)
            where TClient : class
            where TFactory : IOAuth2ClientFactory<TClient>
        {
            services.TryAddSingleton(sp => sp.GetRequiredService<TFactory>().Create(defaults(sp)));
            return services;
        }
    }
}
