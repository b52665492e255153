/*
 * An exception for failed ACC HTTP calls, built by AccExceptionMarshaller from an error response.
 * ErrorCode and Detail stay null unless the four-argument constructor supplies them.
 */
using System.Net;
using Autodesk.Http.Fluent.Implementation;
using Newtonsoft.Json.Linq;

namespace Autodesk.Acc.Client
{
    public class AccException : FluentRestException
    {
        public string ErrorCode { get; }
        public string Detail { get; }

        public AccException(HttpStatusCode statusCode, string message) : base(statusCode, message)
        {
        }

        public AccException(HttpResponseMessage response, string message) : base(response, message)
        {
        }

        /// <summary>
        /// Only this constructor sets ErrorCode and Detail. The marshaller uses it for bodies with
        /// a top-level title or a first errors[] object, and the other overloads for message-only
        /// results.
        /// </summary>
        public AccException(HttpResponseMessage response, string message, string errorCode, string detail) : base(response, message, errorCode)
        {
            ErrorCode = errorCode;
            Detail = detail;
        }

        public AccException(HttpResponseMessage response, string message, Exception innerException) : base(response, message, innerException)
        {
        }
    }
}
