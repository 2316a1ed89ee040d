/*
 * Declares the blocking counterpart of the asynchronous client: the same request, verb and
 * callback overloads, returning void or T directly instead of a Task. Each operation comes in two
 * forms, one taking a raw method-call string and one taking a UrlTemplate, and every argument is
 * optional. DoWith gives callers direct access to an HttpClient for work the typed methods do not
 * cover.
 */
using System;
using System.Net.Http;

namespace CaldeDor.Services.Clients.WebAPI
{
    public interface IHttpClient
    {
        /// <summary>
        /// The HTTP method is passed per call; the void form reports the response only through the
        /// Action callbacks.
        /// </summary>
        void Request(string methodCallString = null, object context = null, HttpMethod method = null, Action<HttpResponseMessage> handleResponseAction = null, Action<HttpResponseMessage> badResponseAction = null);

        void Request(UrlTemplate urlTemplate, object context = null, HttpMethod method = null, Action<HttpResponseMessage> handleResponseAction = null, Action<HttpResponseMessage> badResponseAction = null);

        T Request<T>(string methodCallString = null, object context = null, HttpMethod method = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        T Request<T>(UrlTemplate urlTemplate, object context = null, HttpMethod method = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        /// <summary>
        /// Runs caller code against an HttpClient, either discarding the result or returning what
        /// the function produces.
        /// </summary>
        void DoWith(Action<HttpClient> action);

        T DoWith<T>(Func<HttpClient, T> func);

        T Get<T>(string methodCallString = null, object context = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        T Get<T>(UrlTemplate urlTemplate, object context = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        T Post<T>(string methodCallString = null, object context = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        T Post<T>(UrlTemplate urlTemplate, object context = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        T Put<T>(string methodCallString = null, object context = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        T Put<T>(UrlTemplate urlTemplate, object context = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        T Patch<T>(string methodCallString = null, object context = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        T Patch<T>(UrlTemplate urlTemplate, object context = null, Func<HttpResponseMessage, T> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        /// <summary>
        /// Delete takes an Action instead of a Func, so, unlike Get, Post, Put and Patch, it
        /// returns nothing.
        /// </summary>
        void Delete(string methodCallString = null, object context = null, Action<HttpResponseMessage> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);

        void Delete(UrlTemplate urlTemplate, object context = null, Action<HttpResponseMessage> handleResponseFunction = null, Action<HttpResponseMessage> badResponseAction = null);
    }
}
