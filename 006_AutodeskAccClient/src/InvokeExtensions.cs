using Autodesk.Acc.Client.Entities.Requests;
using Autodesk.Extensions;
using Autodesk.Http;
using Autodesk.Http.Fluent;
using System.Net.Http;
using System.Text;

namespace Autodesk.Acc.Client
{
    /// <summary>
    /// Helpers that add the headers and JSON body used by ACC calls.
    /// </summary>
    public static class InvokeExtensions
    {
        /// <summary>
        /// Configures the invoke with standard ACC headers.
        /// </summary>
        /// <param name="invoke">The invoke to configure.</param>
        /// <param name="baseRequest">The base request containing impersonation settings.</param>
        /// <returns>The configured invoke.</returns>
        public static IInvoke WithDefaultAccOptions(this IInvoke invoke, BaseRequest baseRequest)
        {
            // Accept is always JSON. A null baseRequest or empty ImpersonatedUserId adds no
            // x-user-id header, so the call runs as the token's own user.
            Check.IsNotNull(invoke, nameof(invoke));
            IInvoke configuredInvoke = invoke.WithHeader(HeaderNames.Accept, System.Net.Mime.MediaTypeNames.Application.Json);

            if (baseRequest != null && !string.IsNullOrEmpty(baseRequest.ImpersonatedUserId))
            {
                configuredInvoke = configuredInvoke.WithHeader("x-user-id", baseRequest.ImpersonatedUserId);
            }

            return configuredInvoke;
        }

        /// <summary>
        /// Sends a JSON payload in the request body.
        /// </summary>
        /// <param name="buildPath">The build path.</param>
        /// <param name="jsonPayload">The JSON payload as a string.</param>
        /// <returns>The configured invoke.</returns>
        public static IInvoke SendingJsonPayload(this IBuildPath buildPath, string jsonPayload)
        {
            Check.IsNotNull(buildPath, nameof(buildPath));
            // The content is made inside a factory, so each send gets a fresh StringContent, UTF-8
            // encoded and labelled application/json.
            return buildPath.SendingBody(() => new StringContent(jsonPayload, Encoding.UTF8, System.Net.Mime.MediaTypeNames.Application.Json));
        }
    }
}
