/*
 * Declares the asynchronous HTTP client contract. Each call takes either a raw method-call string
 * or a UrlTemplate, plus an optional context object and two optional callbacks, one for the
 * response and one named for bad responses. Every parameter defaults to null, so a caller can pass
 * only the pieces it needs. RequestAsync takes the HTTP method explicitly, while the verb-named
 * methods fix it. Results come back as a Task or as a Task of T.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace CaldeDor.Services.Clients.WebAPI
{
    public interface IHttpAsyncClient
    {
      
        /// <summary>
        /// Without a result, the response is handed only to the Action callbacks, and the returned
        /// Task carries no value.
        /// </summary>
        Task RequestAsync(string methodCallString = null, object context = null, HttpMethod method = null, Action<HttpResponseMessage> handleResponseAction = null, Action<HttpResponseMessage> badResponseAction = null);

        Task RequestAsync(UrlTemplate urlTemplate, object context = null, HttpMethod method = null, Action<HttpResponseMessage> handleResponseAction = null, Action<HttpResponseMessage> badResponseAction = null);

        /// <summary>
        /// The typed overloads take a function that turns the HttpResponseMessage into T, and the
        /// Task yields what that function returns.
        /// </summary>
        Task<T> RequestAsync<T>(string methodCallString = null, object context = null, HttpMethod method = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        Task<T> RequestAsync<T>(UrlTemplate urlTemplate, object context = null, HttpMethod method = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        Task<T> GetAsync<T>(string methodCallString = null, object context = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        Task<T> GetAsync<T>(UrlTemplate urlTemplate, object context = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);
     
        Task<T> PostAsync<T>(string methodCallString = null, object context = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        Task<T> PostAsync<T>(UrlTemplate urlTemplate, object context = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);
       
        Task<T> PutAsync<T>(string methodCallString = null, object context = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        Task<T> PutAsync<T>(UrlTemplate urlTemplate, object context = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        Task<T> PatchAsync<T>(string methodCallString = null, object context = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        Task<T> PatchAsync<T>(UrlTemplate urlTemplate, object context = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        /// <summary>
        /// Unlike the other verb methods, DeleteAsync takes an Action rather than a Func, so it
        /// yields a plain Task with no typed result.
        /// </summary>
        Task DeleteAsync(string methodCallString = null, object context = null, Action<HttpResponseMessage> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        Task DeleteAsync(UrlTemplate urlTemplate, object context = null, Action<HttpResponseMessage> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);
    }
}
