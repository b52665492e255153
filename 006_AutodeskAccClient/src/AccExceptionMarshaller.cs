using System.Globalization;
using System.Net;
using Autodesk.Http.Fluent.Implementation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.Acc.Client
{
    /// <summary>
    /// Turns an error response into an AccException, trying known body shapes in order and falling
    /// back to the raw body.
    /// </summary>
    public class AccExceptionMarshaller : IExceptionMarshaller
    {
        /// <summary>Cap APS <c>developerMessage</c> hints appended to the exception text (often send a new <c>x-ads-supergate-key</c>).</summary>
        private const int DeveloperMessageMaxChars = 512;

        /// <summary>
        /// Reads the whole body as a string once; every branch below works from that text.
        /// </summary>
        public async Task<FluentRestException> GetException(HttpResponseMessage http)
        {
            string content = await http.Content.ReadAsStringAsync().ConfigureAwait(false);
            // An empty or whitespace body is reported with the status alone, skipping parsing.
            if (string.IsNullOrWhiteSpace(content))
            {
                return new AccException(http,
                    message: $"Forma API error: HTTP {(int)http.StatusCode} with no response body");
            }

            try
            {
                // A body that is JSON but not an object, such as an array, makes JObject.Parse
                // throw JsonReaderException and lands on the raw-body fallback.
                JObject json = JObject.Parse(content);

                // Pattern 1: Flat error pattern, the displayed info: code, title, detail
                string topCode = json.Value<string>("code");
                string topTitle = json.Value<string>("title");
                string topDetail = json.Value<string>("detail");
                string topDeveloperMessage = json.Value<string>("developerMessage");
                // A top-level title decides this shape; code and detail may still be null and then
                // print as empty.
                if (!string.IsNullOrEmpty(topTitle))
                {
                    string exMessage = AppendDeveloperMessageSuffix(
                        $"Forma API error: {topTitle} (code={topCode}, detail={topDetail}, HTTP {(int)http.StatusCode})",
                        topDeveloperMessage);
                    return new AccException(http,
                        message: exMessage,
                        topCode,
                        topDetail);
                }

                // Pattern 2: JSON:API error pattern, the errors property contains an array of errors.
                // The displayed info: code, title, detail, we assume using the 1st error in the array.
                JArray errors = json["errors"] as JArray;
                // Only the first entry is reported; any further errors are dropped from the
                // message.
                // A first entry that is not an object leaves the body to the fallbacks below.
                if (errors != null && errors.Count > 0 && errors[0] is JObject firstError)
                {
                    string code = firstError.Value<string>("code");
                    string title = firstError.Value<string>("title");
                    string detail = firstError.Value<string>("detail");
                    string developerMessage = firstError.Value<string>("developerMessage");
                    string exMessage = AppendDeveloperMessageSuffix(
                        $"Forma API error: {title} (code={code}, detail={detail}, HTTP {(int)http.StatusCode})",
                        developerMessage);

                    return new AccException(http,
                        message: exMessage,
                        code,
                        detail);
                }

                // Pattern 3: No title, errors or message, only a developerMessage hint (e.g. HTTP 429 after reusing an x-ads-supergate-key within a short window).
                if (string.IsNullOrEmpty(topTitle) && (errors == null || errors.Count == 0) &&
                    !string.IsNullOrWhiteSpace(topDeveloperMessage) &&
                    string.IsNullOrEmpty(json.Value<string>("message")))
                {
                    string rateLimitTag = http.StatusCode == HttpStatusCode.TooManyRequests ? " Too Many Requests throttled" : string.Empty;
                    string exMessage = $"Forma API error: HTTP {(int)http.StatusCode}{rateLimitTag}{FormatRetryAfterResponseHint(http)}";

                    return new AccException(http,
                        message: AppendDeveloperMessageSuffix(exMessage, topDeveloperMessage));
                }

                // Pattern 4: Final fallback, show the JSON body message if any.
                string message = json.Value<string>("message");
                if(!string.IsNullOrEmpty(message))
                {
                    return new AccException(http,
                        message: $"Forma API error: {message} (HTTP {(int)http.StatusCode})");
                }

            }
            catch (JsonReaderException)
            {
                // Non-JSON response; fall through to raw content fallback
            }

            // Full body text is included unshortened, whatever its size.
            return new AccException(http,
                message: $"Forma API error: HTTP {(int)http.StatusCode}, body: {content}");
        }

        /// <summary>
        /// Returns the Retry-After header as text with a leading space, or empty when absent. A
        /// delta of 1.5 s gives " Retry-After=1.5s", 250 ms gives " Retry-After=250ms", and zero or
        /// less gives " Retry-After=0s".
        /// </summary>
        private static string FormatRetryAfterResponseHint(HttpResponseMessage http)
        {
            System.Net.Http.Headers.RetryConditionHeaderValue? ra = http.Headers.RetryAfter;
            if (ra?.Delta is { } delta)
            {
                if (delta <= TimeSpan.Zero)
                {
                    return " Retry-After=0s";
                }

                if (delta < TimeSpan.FromSeconds(1))
                {
                    return " Retry-After=" + delta.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture) + "ms";
                }

                return " Retry-After=" + delta.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture) + "s";
            }

            // An absolute date is written in round-trip UTC form.
            if (ra?.Date is { } date)
            {
                return $" Retry-After={date.UtcDateTime:O}";
            }

            return string.Empty;
        }

        /// <summary>
        /// Line breaks become spaces so the exception message stays on one line; text past 512
        /// characters is cut there and "..." appended.
        /// </summary>
        private static string AppendDeveloperMessageSuffix(string baseMessage, string? developerMessage)
        {
            if (string.IsNullOrWhiteSpace(developerMessage))
            {
                return baseMessage;
            }

            string trimmed = developerMessage.Trim().Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);
            if (trimmed.Length > DeveloperMessageMaxChars)
            {
                trimmed = trimmed[..DeveloperMessageMaxChars] + "...";
            }

            return baseMessage + " developerMessage=" + trimmed;
        }
    }
}
