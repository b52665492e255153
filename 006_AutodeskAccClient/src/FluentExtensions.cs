using Autodesk.Acc.Client.Logging;
using Autodesk.Extensions;
using Autodesk.Extensions.Logging;
using Microsoft.Extensions.Logging;
using Autodesk.Http.Fluent;

namespace Autodesk.Acc.Client
{
    /// <summary>
    /// Overloads that name requests with a RequestName value so request names and log event IDs
    /// come from the same enum.
    /// </summary>
    public static class FluentExtensions
    {
        /// <summary>
        /// Builds an HTTP request with a specified RequestName enumeration value.
        /// </summary>
        /// <param name="client">The extendable fluent REST client used to build the request</param>
        /// <param name="name">A RequestName enumeration value that identifies the request.
        /// The enum value's name will be converted to a request name string</param>
        /// <returns>An ISelectMethod to configure the HTTP request</returns>
        /// <exception cref="ArgumentNullException">Thrown when client is null</exception>
        public static ISelectMethod BuildRequest(this IExtendableFluentRestClient client, RequestName name)
        {
            // The request name string comes from the LoggingIdAttribute on the enum member, not
            // from the member name.
            Check.IsNotNull(client, nameof(client));
            return client.BuildRequest(Enum<RequestName>.ToString<LoggingIdAttribute>(name));
        }

        /// <summary>
        /// Builds an HTTP request with a specified RequestName enumeration value and logging.
        /// </summary>
        /// <param name="client">The extendable fluent REST client used to build the request</param>
        /// <param name="logger">A logger instance for tracking request information</param>
        /// <param name="requestName">A RequestName enumeration value that identifies the request.
        /// The enum value's name will be converted to a request name string</param>
        /// <param name="unitOfWork">A message template string for logging that names the work, supports parameter placeholders (e.g., "{ProjectId}")</param>
        /// <param name="location">An optional CallerLocation object containing file and line information about the calling location for log tracking</param>
        /// <param name="logArgs">Optional log parameters that match the parameter placeholders in the message template</param>
        /// <returns>An ISelectMethod to configure the HTTP request</returns>
        /// <exception cref="ArgumentNullException">Thrown when client is null</exception>
        public static ISelectMethod BuildRequest(this IExtendableFluentRestClient client, ILogger logger, RequestName requestName, string unitOfWork, CallerLocation? location = null, params object[] logArgs)
        {
            Check.IsNotNull(client, nameof(client));
            logger.WithScope(location).LogDebug(requestName, unitOfWork, logArgs);
            return client.BuildRequest(requestName);
        }
    }
}
