/*
 * Reads the whole response body into T using caller-supplied JsonSerializerSettings, assigning it
 * to output.Body. Null settings fail at construction, so every later marshal call uses the same
 * configured serializer.
 */
using Autodesk.Extensions;
using Autodesk.Http;
using Autodesk.Http.Fluent.Implementation;
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading.Tasks;

namespace Autodesk.Acc.Client.Utils
{
    public class GenericJsonResponseMarshaller<T> : JsonResponseMarshaller<T>
    {
        private readonly JsonSerializerSettings _serializerSettings;
        public GenericJsonResponseMarshaller(JsonSerializerSettings serializerSettings)
        {
            Check.IsNotNull(serializerSettings, nameof(serializerSettings));
            _serializerSettings = serializerSettings;
        }

        protected override async Task MarshalAsync(Http.Fluent.JsonResponse<T> output, HttpResponseMessage input, System.Threading.CancellationToken ct)
        {
            output.Body = await input.Content.ReadAsAsync<T>(_serializerSettings).ConfigureAwait(false);
        }
    }
}
