/*
 * Wraps one HttpClient as an abstract base for typed Web API clients, with blocking and awaitable
 * GET, POST, PUT, PATCH and DELETE calls exposed through explicit IHttpClient and IHttpAsyncClient
 * members. Each call turns a method string or a resolved UrlTemplate into a relative path of the
 * form Api/Version/Controller/method. A dispatcher then picks, by HTTP method, whether the context
 * object becomes a query string or a formatted body. The Make*Request helpers send through the
 * shared client and pass the response to ProcessResponse, which runs the success handler or the
 * failure action before the response is disposed.
 */
using System;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;
using CaldeDor.Ensure;
using CaldeDor.Extensions;

namespace CaldeDor.Services.Clients.WebAPI
{
    /// <summary>
    /// Derived classes must supply Version. The constructor builds the HttpClient at once, so every
    /// overridable member it reads (MessageHandler, DelegatingHandlers, MediaType, CreateClient)
    /// runs before a derived constructor body and must not rely on fields that body sets.
    /// </summary>
    public abstract class HttpClientBase : IHttpClient, IHttpAsyncClient, IDisposable
    {
        /// <summary>
        /// Set at the end of Dispose(bool), whatever the argument. IDisposable.Dispose checks it,
        /// so a second explicit call returns without doing anything.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Created once in the constructor and shared by every request. DoWith hands this same
        /// instance to callers, so any change they make to its default headers or settings affects
        /// all later requests.
        /// </summary>
        private readonly HttpClient _client;
        /// <summary>
        /// Must be non-empty; CreateClient trims its trailing slashes and spaces and adds exactly
        /// one slash before using it as BaseAddress.
        /// </summary>
        protected readonly string Url;
        /// <summary>
        /// Optional. When IsNotNullOrTrimEmpty rejects it, no X-API-KEY header is added to the
        /// client.
        /// </summary>
        protected readonly string ApiKey;

        /// <summary>
        /// Second path segment after Api; a value of "v1" gives paths starting "api/v1/". There is
        /// no default.
        /// </summary>
        protected abstract string Version { get; }

        /// <summary>
        /// Returns this typed as the interface, so the explicitly implemented shorthand methods can
        /// reach the interface's Request overloads, which cannot be called through this directly.
        /// </summary>
        protected IHttpClient HttpClient { get { return this; } }
        /// <summary>
        /// Same role as HttpClient for the awaitable shorthand methods, which forward to
        /// RequestAsync through it.
        /// </summary>
        protected IHttpAsyncClient HttpAsyncClient { get { return this; } }

        /// <summary>
        /// Innermost handler of the client pipeline; the base implementation returns a new
        /// HttpClientHandler on each read.
        /// </summary>
        protected virtual HttpMessageHandler MessageHandler { get { return new HttpClientHandler(); } }

        /// <summary>
        /// Null by default, in which case CreateClient wraps MessageHandler in a plain HttpClient.
        /// When IsAny accepts the array, HttpClientFactory.Create chains these handlers in front of
        /// MessageHandler instead.
        /// </summary>
        protected virtual DelegatingHandler[] DelegatingHandlers { get { return null; } }
        /// <summary>
        /// Optional segment placed after Version; a null or whitespace value leaves it out of the
        /// path entirely.
        /// </summary>
        protected virtual string Controller { get { return null; } }
        protected virtual string Api { get { return "api"; } }
        /// <summary>
        /// Used in three places: its supported media types fill the Accept header, it serialises
        /// POST, PUT and PATCH bodies, and it deserialises results when a generic call gets no
        /// success handler.
        /// </summary>
        protected virtual MediaTypeFormatter MediaType { get { return new JsonMediaTypeFormatter(); } }
        /// <summary>
        /// Fallback for failed responses when a call passes no badResponseAction. Because it
        /// throws, a non-success status surfaces as HttpClientException unless the caller or a
        /// subclass supplies an action that returns normally. In that case generic calls yield
        /// default(T).
        /// </summary>
        protected virtual Action<HttpResponseMessage> DefaultBadResponseAction
        {
            get { return response => { throw new HttpClientException(response); }; }
        }

        /// <summary>
        /// Finalizer path: passes false so that managed objects, which may already have been
        /// finalized, are not touched.
        /// </summary>
        ~HttpClientBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// With disposing true, releases the client and the handlers. With false, it only marks the
        /// instance as disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_client != null)
                    _client.Dispose();

                if (MessageHandler != null)
                    MessageHandler.Dispose();

                if (DelegatingHandlers != null)
                {
                    foreach (DelegatingHandler d in DelegatingHandlers)
                        d.Dispose();
                }
            }

            _disposed = true;
        }

        /// <summary>
        /// Explicit, so callers reach it through IDisposable or a using block. SuppressFinalize
        /// stops the finalizer from running after managed cleanup has already been done.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (_disposed)
                return;

            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// String overload: methodCallString is placed after Api/Version/Controller, and a null or
        /// whitespace value adds nothing to the path.
        /// </summary>
        void IHttpClient.Request(string methodCallString, object context, HttpMethod method, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            var methodUrl = GetMethodUrl(methodCallString);
            CallAction(methodUrl, context, method, handleResponseAction, badResponseAction);
        }

        /// <summary>
        /// Template overload: Resolve produces only the method part, and GetMethodUrl then adds the
        /// same prefix as for a plain string. A template that already contains Api or Version would
        /// therefore get that prefix twice.
        /// </summary>
        void IHttpClient.Request(UrlTemplate urlTemplate, object context, HttpMethod method, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            Argument.NotNull(urlTemplate, "urlTemplate");

            var methodUrl = urlTemplate.Resolve();
            methodUrl = GetMethodUrl(methodUrl);
            CallAction(methodUrl, context, method, handleResponseAction, badResponseAction);
        }

        /// <summary>
        /// Generic form returns whatever the success handler produces. With a null handler, the
        /// body is deserialised into T by MediaType.
        /// </summary>
        T IHttpClient.Request<T>(string methodCallString, object context, HttpMethod method, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            var methodUrl = GetMethodUrl(methodCallString);
            return CallFunction(methodUrl, context, method, handleResponseFunction, badResponseAction);
        }

        T IHttpClient.Request<T>(UrlTemplate urlTemplate, object context, HttpMethod method, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            Argument.NotNull(urlTemplate, "urlTemplate");

            var methodUrl = urlTemplate.Resolve();
            methodUrl = GetMethodUrl(methodUrl);
            return CallFunction(methodUrl, context, method, handleResponseFunction, badResponseAction);
        }

        /// <summary>
        /// Runs caller code against the shared client for anything the request helpers do not
        /// cover. The client stays owned by this instance, and disposing it inside the action would
        /// break every later request.
        /// </summary>
        void IHttpClient.DoWith(Action<HttpClient> action)
        {
            Argument.NotNull(action, "action");
            action(_client);
        }

        T IHttpClient.DoWith<T>(Func<HttpClient, T> func)
        {
            Argument.NotNull(func, "");
            return func(_client);
        }

        /// <summary>
        /// Each shorthand fixes the verb and forwards through HttpClient; every Get, Post, Put,
        /// Patch and Delete overload follows this same path into Request.
        /// </summary>
        T IHttpClient.Get<T>(string methodCallString, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            return HttpClient.Request(methodCallString, context, HttpMethod.Get, handleResponseFunction, badResponseAction);
        }

        T IHttpClient.Get<T>(UrlTemplate urlTemplate, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            return HttpClient.Request(urlTemplate, context, HttpMethod.Get, handleResponseFunction, badResponseAction);
        }

        T IHttpClient.Post<T>(string methodCallString, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            return HttpClient.Request(methodCallString, context, HttpMethod.Post, handleResponseFunction, badResponseAction);
        }

        T IHttpClient.Post<T>(UrlTemplate urlTemplate, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            return HttpClient.Request(urlTemplate, context, HttpMethod.Post, handleResponseFunction, badResponseAction);
        }

        T IHttpClient.Put<T>(string methodCallString, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            return HttpClient.Request(methodCallString, context, HttpMethod.Put, handleResponseFunction, badResponseAction);
        }

        T IHttpClient.Put<T>(UrlTemplate urlTemplate, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            return HttpClient.Request(urlTemplate, context, HttpMethod.Put, handleResponseFunction, badResponseAction);
        }

        T IHttpClient.Patch<T>(string methodCallString, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            return HttpClient.Request(methodCallString, context, WebApiHelpers.Patch, handleResponseFunction, badResponseAction);
        }

        T IHttpClient.Patch<T>(UrlTemplate urlTemplate, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            return HttpClient.Request(urlTemplate, context, WebApiHelpers.Patch, handleResponseFunction, badResponseAction);
        }

        /// <summary>
        /// Delete has no result type, so it uses the Action overload of Request; a null handler
        /// simply ignores a successful response.
        /// </summary>
        void IHttpClient.Delete(string methodCallString, object context, Action<HttpResponseMessage> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            HttpClient.Request(methodCallString, context, HttpMethod.Delete, handleResponseFunction, badResponseAction);
        }

        void IHttpClient.Delete(UrlTemplate urlTemplate, object context, Action<HttpResponseMessage> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            HttpClient.Request(urlTemplate, context, HttpMethod.Delete, handleResponseFunction, badResponseAction);
        }

        /// <summary>
        /// Mirrors the blocking Request overload but awaits the send and the handlers instead of
        /// blocking on .Result.
        /// </summary>
        async Task IHttpAsyncClient.RequestAsync(string methodCallString, object context, HttpMethod method, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            var methodUrl = GetMethodUrl(methodCallString);
            await CallActionAsync(methodUrl, context, method, handleResponseAction, badResponseAction);
        }

        async Task IHttpAsyncClient.RequestAsync(UrlTemplate urlTemplate, object context, HttpMethod method, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            Argument.NotNull(urlTemplate, "urlTemplate");

            var methodUrl = urlTemplate.Resolve();
            methodUrl = GetMethodUrl(methodUrl);
            await CallActionAsync(methodUrl, context, method, handleResponseAction, badResponseAction);
        }

        async Task<T> IHttpAsyncClient.RequestAsync<T>(string methodCallString, object context, HttpMethod method, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            var methodUrl = GetMethodUrl(methodCallString);
            return await CallFunctionAsync(methodUrl, context, method, handleResponseFunction, badResponseAction);
        }

        /// <summary>
        /// Null checks the template before Resolve, so a null template fails with the Argument
        /// error rather than a null dereference.
        /// </summary>
        async Task<T> IHttpAsyncClient.RequestAsync<T>(UrlTemplate urlTemplate, object context, HttpMethod method, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            Argument.NotNull(urlTemplate, "urlTemplate");

            var methodUrl = urlTemplate.Resolve();
            methodUrl = GetMethodUrl(methodUrl);
            return await CallFunctionAsync(methodUrl, context, method, handleResponseFunction, badResponseAction);
        }

        /// <summary>
        /// Awaitable shorthands forward through HttpAsyncClient exactly as the blocking ones
        /// forward through HttpClient.
        /// </summary>
        async Task<T> IHttpAsyncClient.GetAsync<T>(string methodCallString, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            return await HttpAsyncClient.RequestAsync<T>(methodCallString, context, HttpMethod.Get, handleResponseFunction, badResponseAction);
        }

        async Task<T> IHttpAsyncClient.GetAsync<T>(UrlTemplate urlTemplate, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            return await HttpAsyncClient.RequestAsync<T>(urlTemplate, context, HttpMethod.Get, handleResponseFunction, badResponseAction);
        }

        async Task<T> IHttpAsyncClient.PostAsync<T>(string methodCallString, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            return await HttpAsyncClient.RequestAsync<T>(methodCallString, context, HttpMethod.Post, handleResponseFunction, badResponseAction);
        }

        async Task<T> IHttpAsyncClient.PostAsync<T>(UrlTemplate urlTemplate, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            return await HttpAsyncClient.RequestAsync<T>(urlTemplate, context, HttpMethod.Post, handleResponseFunction, badResponseAction);
        }

        async Task<T> IHttpAsyncClient.PutAsync<T>(string methodCallString, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            return await HttpAsyncClient.RequestAsync<T>(methodCallString, context, HttpMethod.Put, handleResponseFunction, badResponseAction);
        }

        async Task<T> IHttpAsyncClient.PutAsync<T>(UrlTemplate urlTemplate, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            return await HttpAsyncClient.RequestAsync<T>(urlTemplate, context, HttpMethod.Put, handleResponseFunction, badResponseAction);
        }

        async Task<T> IHttpAsyncClient.PatchAsync<T>(string methodCallString, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            return await HttpAsyncClient.RequestAsync<T>(methodCallString, context, WebApiHelpers.Patch, handleResponseFunction, badResponseAction);
        }

        async Task<T> IHttpAsyncClient.PatchAsync<T>(UrlTemplate urlTemplate, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            return await HttpAsyncClient.RequestAsync<T>(urlTemplate, context, WebApiHelpers.Patch, handleResponseFunction, badResponseAction);
        }

        /// <summary>
        /// Uses the non-generic RequestAsync, so no body is deserialised even when the handler is
        /// null.
        /// </summary>
        async Task IHttpAsyncClient.DeleteAsync(string methodCallString, object context, Action<HttpResponseMessage> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            await HttpAsyncClient.RequestAsync(methodCallString, context, HttpMethod.Delete, handleResponseFunction, badResponseAction);
        }

        async Task IHttpAsyncClient.DeleteAsync(UrlTemplate urlTemplate, object context, Action<HttpResponseMessage> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            await HttpAsyncClient.RequestAsync(urlTemplate, context, HttpMethod.Delete, handleResponseFunction, badResponseAction);
        }

        #region Protected Methods

        /// <summary>
        /// Chains to the main constructor with no API key, so no X-API-KEY header is sent.
        /// </summary>
        protected HttpClientBase(string url)
            : this(url, null)
        {
        }

        /// <summary>
        /// Url and ApiKey are assigned before CreateClient runs, because CreateClient reads both
        /// while configuring the client.
        /// </summary>
        protected HttpClientBase(string url, string apiKey)
        {
            Argument.NotNullOrEmpty(url, "url");
            Url = url;
            ApiKey = apiKey;
            _client = CreateClient(MessageHandler, DelegatingHandlers);
        }

        /// <summary>
        /// Builds the shared client from the handlers the constructor read. A subclass can override
        /// it to add settings, but the override runs before the subclass's own constructor.
        /// </summary>
        protected virtual HttpClient CreateClient(HttpMessageHandler innerHandler, DelegatingHandler[] delegatingHandlers)
        {
            HttpClient client = delegatingHandlers.IsAny() ? HttpClientFactory.Create(innerHandler, delegatingHandlers) : new HttpClient(innerHandler);
            
            // The trailing slash makes relative paths such as "api/v1/orders" resolve under the
            // whole base path instead of replacing its last segment. For example, a Url ending in
            // "/svc//" or "/svc " becomes one ending in "/svc/".
            client.BaseAddress = new Uri(Url.TrimEnd('/', ' ') + "/");
            // Cleared first so that the Accept header lists only the formatter's media types, with
            // one entry per supported type.
            client.DefaultRequestHeaders.Accept.Clear();

            foreach (var h in MediaType.SupportedMediaTypes)
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(h.MediaType));

            if (ApiKey.IsNotNullOrTrimEmpty())
                client.DefaultRequestHeaders.Add("X-API-KEY", ApiKey);

            return client;
        }

        /// <summary>
        /// Only the controller-and-method part is trimmed of trailing slashes. With Api "api",
        /// Version "v1" and Controller "orders", method "5/" gives "api/v1/orders/5", and a null
        /// method gives "api/v1/orders". With neither controller nor method, the result keeps its
        /// slash as "api/v1/". There is no leading slash, so the path stays relative to
        /// BaseAddress.
        /// </summary>
        protected virtual string GetMethodUrl(string methodCallString)
        {
            return Api +
                   "/" +
                   Version +
                   "/" +
                   ((Controller.IsNotNullOrTrimEmpty() ? Controller + "/" : "") +
                    (methodCallString.IsNotNullOrTrimEmpty() ? methodCallString : "")).TrimEnd('/');
        }

        /// <summary>
        /// Blocks on the async reader with .Result, so a deserialisation failure reaches the caller
        /// wrapped in an AggregateException.
        /// </summary>
        protected virtual T DefaultHandleResponseFunction<T>(HttpResponseMessage response)
        {
            return DefaultHandleResponseFunctionAsync<T>(response).Result;
        }

        /// <summary>
        /// Passes only MediaType as the formatter list, so the body is read only if that formatter
        /// can handle the response's content type.
        /// </summary>
        protected virtual async Task<T> DefaultHandleResponseFunctionAsync<T>(HttpResponseMessage response)
        {
            return (await response.Content.ReadAsAsync<T>(new[] {MediaType}));
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// A null object adds nothing; otherwise "?" and the ToQueryString output are appended, so
        /// "api/v1/orders" becomes "api/v1/orders?" followed by that string. Only the GET and
        /// DELETE branches call it.
        /// </summary>
        private static string GetQueryParameters(object parameters)
        {
            return parameters == null ? "" : ("?" + parameters.ToQueryString());
        }

        /// <summary>
        /// A null method defaults to POST. GET and DELETE send context in the query string with no
        /// body, while POST, PUT and PATCH send it as a body serialised by MediaType. Any other
        /// value from WebApiHelpers.RequestMethod throws ArgumentOutOfRangeException before a
        /// request is sent.
        /// </summary>
        private void CallAction(string methodUrl, object context, HttpMethod method, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            method = method ?? HttpMethod.Post;
            switch (WebApiHelpers.RequestMethod(method))
            {
                case RequestMethods.GET:
                    methodUrl = methodUrl + GetQueryParameters(context);
                    MakeGetRequest(methodUrl, handleResponseAction, badResponseAction);
                    break;
                case RequestMethods.POST:
                    MakePostRequest(methodUrl, context, handleResponseAction, badResponseAction);
                    break;
                case RequestMethods.DELETE:
                    methodUrl = methodUrl + GetQueryParameters(context);
                    MakeDeleteRequest(methodUrl, handleResponseAction, badResponseAction);
                    break;
                case RequestMethods.PUT:
                    MakePutRequest(methodUrl, context, handleResponseAction, badResponseAction);
                    break;
                case RequestMethods.PATCH:
                    MakePatchRequest(methodUrl, context, handleResponseAction, badResponseAction);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("method");
            }
        }

        /// <summary>
        /// Same routing as CallAction but awaited. The cases appear in a different order, which
        /// does not change which branch runs.
        /// </summary>
        private async Task CallActionAsync(string methodUrl, object context, HttpMethod method, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            method = method ?? HttpMethod.Post;
            switch (WebApiHelpers.RequestMethod(method))
            {
                case RequestMethods.POST:
                    await MakePostRequestAsync(methodUrl, context, handleResponseAction, badResponseAction);
                    break;
                case RequestMethods.DELETE:
                    methodUrl = methodUrl + GetQueryParameters(context);
                    await MakeDeleteRequestAsync(methodUrl, handleResponseAction, badResponseAction);
                    break;
                case RequestMethods.PUT:
                    await MakePutRequestAsync(methodUrl, context, handleResponseAction, badResponseAction);
                    break;
                case RequestMethods.PATCH:
                    await MakePatchRequestAsync(methodUrl, context, handleResponseAction, badResponseAction);
                    break;
                case RequestMethods.GET:
                    methodUrl = methodUrl + GetQueryParameters(context);
                    await MakeGetRequestAsync(methodUrl, handleResponseAction, badResponseAction);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("method");
            }
        }

        /// <summary>
        /// Same routing as CallAction, with parameters in the role of context; each branch returns
        /// the result of the matching ProcessResponse&lt;T&gt; call.
        /// </summary>
        private T CallFunction<T>(string methodUrl, object parameters, HttpMethod method, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            method = method ?? HttpMethod.Post;
            switch (WebApiHelpers.RequestMethod(method))
            {
                case RequestMethods.GET:
                    methodUrl = methodUrl + GetQueryParameters(parameters);
                    return MakeGetRequest(methodUrl, handleResponseFunction, badResponseAction);
                case RequestMethods.POST:
                    return MakePostRequest(methodUrl, parameters, handleResponseFunction, badResponseAction);
                case RequestMethods.DELETE:
                    methodUrl = methodUrl + GetQueryParameters(parameters);
                    return MakeDeleteRequest(methodUrl, handleResponseFunction, badResponseAction);
                case RequestMethods.PUT:
                    return MakePutRequest(methodUrl, parameters, handleResponseFunction, badResponseAction);
                case RequestMethods.PATCH:
                    return MakePatchRequest(methodUrl, parameters, handleResponseFunction, badResponseAction);
                default:
                    throw new ArgumentOutOfRangeException("method");
            }
        }

        /// <summary>
        /// Awaitable counterpart of CallFunction; a null method again becomes POST, with the body
        /// formatted by MediaType.
        /// </summary>
        private async Task<T> CallFunctionAsync<T>(string methodUrl, object parameters, HttpMethod method, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            method = method ?? HttpMethod.Post;
            switch (WebApiHelpers.RequestMethod(method))
            {
                case RequestMethods.POST:
                    return await MakePostRequestAsync(methodUrl, parameters, handleResponseFunction, badResponseAction);
                case RequestMethods.DELETE:
                    methodUrl = methodUrl + GetQueryParameters(parameters);
                    return await MakeDeleteRequestAsync(methodUrl, handleResponseFunction, badResponseAction);
                case RequestMethods.PUT:
                    return await MakePutRequestAsync(methodUrl, parameters, handleResponseFunction, badResponseAction);
                case RequestMethods.PATCH:
                    return await MakePatchRequestAsync(methodUrl, parameters, handleResponseFunction, badResponseAction);
                case RequestMethods.GET:
                    methodUrl = methodUrl + GetQueryParameters(parameters);
                    return await MakeGetRequestAsync(methodUrl, handleResponseFunction, badResponseAction);
                default:
                    throw new ArgumentOutOfRangeException("method");
            }
        }

        /// <summary>
        /// On success, a null handler means nothing runs. On failure, the given action or
        /// DefaultBadResponseAction is always invoked.
        /// </summary>
        private void ProcessResponse(HttpResponseMessage response, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            if (response.IsSuccessStatusCode)
            {
                if (handleResponseAction != null)
                    handleResponseAction(response);
            }
            else
            {
                badResponseAction = badResponseAction ?? DefaultBadResponseAction;
                badResponseAction(response);
            }
        }

        /// <summary>
        /// Each handler runs on a thread-pool task that is awaited, so an exception it throws,
        /// including the default HttpClientException, reaches the awaiting caller.
        /// </summary>
        private async Task ProcessResponseAsync(HttpResponseMessage response, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            if (response.IsSuccessStatusCode)
            {
                if (handleResponseAction != null)
                    await Task.Run(() => handleResponseAction(response));
            }
            else
            {
                badResponseAction =  badResponseAction ?? DefaultBadResponseAction;
                await Task.Run(() => badResponseAction(response));
            }
        }

        /// <summary>
        /// result stays default(T) on failure, and that is what callers receive when the failure
        /// action returns instead of throwing.
        /// </summary>
        private T ProcessResponse<T>(HttpResponseMessage response, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            T result = default(T);

            if (response.IsSuccessStatusCode)
            {
                result = handleResponseFunction != null ? handleResponseFunction(response) : DefaultHandleResponseFunction<T>(response);
            }
            else
            {
                badResponseAction = badResponseAction ?? DefaultBadResponseAction;
                badResponseAction(response);
            }

            return result;
        }

        /// <summary>
        /// The caller's handler runs on a thread-pool task, while the default path awaits the
        /// formatter directly. On failure, the task runs the action and then yields default(T).
        /// </summary>
        private async Task<T> ProcessResponseAsync<T>(HttpResponseMessage response, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            T result;

            if (response.IsSuccessStatusCode)
            {
                result = handleResponseFunction != null ? await Task.Run(() => handleResponseFunction(response)) : await DefaultHandleResponseFunctionAsync<T>(response);
            }
            else
            {
                badResponseAction = badResponseAction ?? DefaultBadResponseAction;
                result = await Task.Run(() =>
                {
                    badResponseAction(response);
                    return default(T);
                });
            }

            return result;
        }
  
        /// <summary>
        /// Blocks with .Result until the response arrives, so transport errors surface wrapped in
        /// AggregateException. The using block disposes the response once processing ends, so
        /// handlers must read everything they need before returning.
        /// </summary>
        private void MakeGetRequest(string methodUrl, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = _client.GetAsync(methodUrl).Result)
            {
                ProcessResponse(response, handleResponseAction, badResponseAction);
            }
        }

        /// <summary>
        /// The handler's value is computed before disposal, so it must not keep depending on the
        /// response or its content stream afterwards.
        /// </summary>
        private T MakeGetRequest<T>(string methodUrl, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = _client.GetAsync(methodUrl).Result)
            {
                return ProcessResponse(response, handleResponseFunction, badResponseAction);
            }
        }

        /// <summary>
        /// The response is disposed only after ProcessResponseAsync, including any handler task,
        /// has completed.
        /// </summary>
        private async Task MakeGetRequestAsync(string methodUrl, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = await _client.GetAsync(methodUrl))
            {
                await ProcessResponseAsync(response, handleResponseAction, badResponseAction);
            }
        }

        /// <summary>
        /// Returns the awaited handler or formatter result, or default(T) when a failure action
        /// returns normally.
        /// </summary>
        private async Task<T> MakeGetRequestAsync<T>(string methodUrl, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = await _client.GetAsync(methodUrl))
            {
                return await ProcessResponseAsync(response, handleResponseFunction, badResponseAction);
            }
        }
    
        /// <summary>
        /// context is sent as the body through MediaType, with no query string added.
        /// </summary>
        private void MakePostRequest(string methodUrl, object context, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = _client.PostAsync(methodUrl, context, MediaType).Result)
            {
                ProcessResponse(response, handleResponseAction, badResponseAction);
            }
        }

        /// <summary>
        /// Blocking POST that returns the value chosen by ProcessResponse&lt;T&gt; before the
        /// response is disposed.
        /// </summary>
        private T MakePostRequest<T>(string methodUrl, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = _client.PostAsync(methodUrl, context, MediaType).Result)
            {
                return ProcessResponse(response, handleResponseFunction, badResponseAction);
            }
        }

        /// <summary>
        /// Awaitable POST; the body goes through MediaType exactly as in the blocking form.
        /// </summary>
        private async Task MakePostRequestAsync(string methodUrl, object context, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = await _client.PostAsync(methodUrl, context, MediaType))
            {
                await ProcessResponseAsync(response, handleResponseAction, badResponseAction);
            }
        }

        private async Task<T> MakePostRequestAsync<T>(string methodUrl, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = await _client.PostAsync(methodUrl, context, MediaType))
            {
                return await ProcessResponseAsync(response, handleResponseFunction, badResponseAction);
            }
        }

        /// <summary>
        /// PUT follows the POST pattern: context becomes the body, and the response is disposed
        /// after processing.
        /// </summary>
        private void MakePutRequest(string methodUrl, object context, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = _client.PutAsync(methodUrl, context, MediaType).Result)
            {
                ProcessResponse(response, handleResponseAction, badResponseAction);
            }
        }

        private T MakePutRequest<T>(string methodUrl, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = _client.PutAsync(methodUrl, context, MediaType).Result)
            {
                return ProcessResponse(response, handleResponseFunction, badResponseAction);
            }
        }

        /// <summary>
        /// Awaitable PUT with the same body handling as MakePutRequest.
        /// </summary>
        private async Task MakePutRequestAsync(string methodUrl, object context, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = await _client.PutAsync(methodUrl, context, MediaType))
            {
                await ProcessResponseAsync(response, handleResponseAction, badResponseAction);
            }
        }

        private async Task<T> MakePutRequestAsync<T>(string methodUrl, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = await _client.PutAsync(methodUrl, context, MediaType))
            {
                return await ProcessResponseAsync(response, handleResponseFunction, badResponseAction);
            }
        }

        /// <summary>
        /// DELETE carries no body; any context has already been appended to methodUrl as a query
        /// string by the dispatcher.
        /// </summary>
        private void MakeDeleteRequest(string methodUrl, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = _client.DeleteAsync(methodUrl).Result)
            {
                ProcessResponse(response, handleResponseAction, badResponseAction);
            }
        }

        private T MakeDeleteRequest<T>(string methodUrl, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = _client.DeleteAsync(methodUrl).Result)
            {
                return ProcessResponse(response, handleResponseFunction, badResponseAction);
            }
        }

        /// <summary>
        /// Awaitable DELETE; the query string was added by CallActionAsync or CallFunctionAsync
        /// before this call.
        /// </summary>
        private async Task MakeDeleteRequestAsync(string methodUrl, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = await _client.DeleteAsync(methodUrl))
            {
                await ProcessResponseAsync(response, handleResponseAction, badResponseAction);
            }
        }

        private async Task<T> MakeDeleteRequestAsync<T>(string methodUrl, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = await _client.DeleteAsync(methodUrl))
            {
                return await ProcessResponseAsync(response, handleResponseFunction, badResponseAction);
            }
        }

        /// <summary>
        /// PATCH sends context and MediaType the same way POST and PUT do, then disposes the
        /// response after processing.
        /// </summary>
        private void MakePatchRequest(string methodUrl, object context, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = _client.PatchAsync(methodUrl, context, MediaType).Result)
            {
                ProcessResponse(response, handleResponseAction, badResponseAction);
            }
        }

        private T MakePatchRequest<T>(string methodUrl, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = _client.PatchAsync(methodUrl, context, MediaType).Result)
            {
                return ProcessResponse(response, handleResponseFunction, badResponseAction);
            }
        }

        private async Task MakePatchRequestAsync(string methodUrl, object context, Action<HttpResponseMessage> handleResponseAction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = await _client.PatchAsync(methodUrl, context, MediaType))
            {
                await ProcessResponseAsync(response, handleResponseAction, badResponseAction);
            }
        }

        /// <summary>
        /// Awaitable PATCH that returns the handler or formatter result, or default(T) after a
        /// failure action that does not throw.
        /// </summary>
        private async Task<T> MakePatchRequestAsync<T>(string methodUrl, object context, Func<HttpResponseMessage, T> handleResponseFunction, Action<HttpResponseMessage> badResponseAction)
        {
            using (var response = await _client.PatchAsync(methodUrl, context, MediaType))
            {
                return await ProcessResponseAsync(response, handleResponseFunction, badResponseAction);
            }
        }

        #endregion
    }
}
