/*
 * Adds PATCH helpers to HttpClient that serialize a value with a media-type formatter and send it
 * as a PATCH request through SendAsync.
 */
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;

namespace CaldeDor.Services.Clients.WebAPI
{
    public static class WebApiExtensions
    {
        public static Task<HttpResponseMessage> PatchAsJsonAsync<T>(this HttpClient client, string requestUri, T value)
        {
            // Passes a fresh JSON formatter, giving the same result as calling PatchAsync with no
            // formatter.
            return client.PatchAsync(requestUri, value, new JsonMediaTypeFormatter());
        }

        public static Task<HttpResponseMessage> PatchAsync<T>(this HttpClient client, string requestUri, T value, MediaTypeFormatter formatter = null)
        {
            Ensure.Argument.NotNull(client, "client");
            Ensure.Argument.NotNullOrEmpty(requestUri, "requestUri");
            Ensure.Argument.NotNull(value, "value");
          
            // A null formatter falls back to JSON, so only a caller-supplied formatter changes how
            // the value is serialized.
            formatter = formatter ?? new JsonMediaTypeFormatter();

            var content = new ObjectContent<T>(value, formatter);
            var request = new HttpRequestMessage(WebApiHelpers.Patch, requestUri) { Content = content };

            return client.SendAsync(request);
        }    
    }
}
