/*
 * Provides an abstract base that sends synchronous JSON requests through one HttpClient built at
 * construction, with a base address, an Accept header and an optional key header. Each public
 * Request overload turns a call string or a resolved template into a relative path with
 * GetMethodUrl. It then hands that path to CallAction or CallFunction, which put parameters in the
 * query string or a JSON body depending on the method. The reply goes to a caller callback or to
 * ReadResponse and is then disposed. Subclasses supply Controller and Version and may replace the
 * handlers, the API segment or the media type. UrlTemplateVarSpec holds one URL template variable
 * and can render it back as template text.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using CaldeDor.Extensions;
using CaldeDor.Exceptions;

namespace CaldeDor.Services.Clients.WebAPI
{
  [Obsolete("Use HttpClientBase.")]
  public abstract class JsonClientBase : IDisposable
  {
    #region Fields

    /// <summary>
    /// Dispose(bool) sets this flag, so later calls to Dispose() return without doing anything.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// One client is created in the constructor and shared by every request. Its base address,
    /// Accept header and optional key header apply to all of them.
    /// </summary>
    protected readonly HttpClient Client;
    protected readonly string Url;
    protected readonly string ApiKey;

    #endregion

    #region Properties

    /// <summary>
    /// This path segment follows the version; GetMethodUrl leaves it out when it is null or blank.
    /// </summary>
    protected abstract string Controller { get; }

    protected abstract string Version { get; }

    protected virtual HttpMessageHandler MessageHandler
    {
      get { return new HttpClientHandler(); }
    }

    /// <summary>
    /// Null means no handler chain, and CreateClient then wraps MessageHandler directly.
    /// </summary>
    protected virtual DelegatingHandler[] DelegatingHandlers
    {
      get { return null; }
    }

    protected virtual string Api
    {
      get { return "api"; }
    }

    protected virtual string MediaType
    {
      get { return "application/json"; }
    }

    #endregion

    #region .Constructors

    protected JsonClientBase(string url)
      : this(url, null)
    {
    }

    /// <summary>
    /// Url and ApiKey are assigned before CreateClient because it reads both. CreateClient and the
    /// handler properties are virtual, so subclass overrides run here before the subclass
    /// constructor body and must not rely on fields that body sets.
    /// </summary>
    protected JsonClientBase(string url, string apiKey)
    {
      Url = url;
      Ensure.Argument.NotNullOrEmpty(url, "url");

      ApiKey = apiKey;
      Client = CreateClient(MessageHandler, DelegatingHandlers);
    }

    #endregion

    #region Request and Response

    /// <summary>
    /// Sends a request with no typed result. The optional action sees the response before it is
    /// disposed, and nothing is read from the response when the action is absent.
    /// </summary>
    public void Request(string methodCallString, object parameters = null, RequestMethods method = RequestMethods.POST, Action<HttpResponseMessage> handleResponseAction = null)
    {
        Ensure.Argument.NotNull(methodCallString, "methodCallString");

        var methodUrl = this.GetMethodUrl(methodCallString);

        CallAction(parameters, method, handleResponseAction, methodUrl);
    }

    /// <summary>
    /// In the typed form, a given handleResponseFunction takes over completely and
    /// badResponseFunction is then never called. Without it, ReadResponse turns the reply into T.
    /// </summary>
    public T Request<T>(string methodCallString, object parameters = null, RequestMethods method = RequestMethods.POST, Func<HttpResponseMessage, T> handleResponseFunction = null, Func<HttpResponseMessage, T> badResponseFunction = null)
    {
        Ensure.Argument.NotNull(methodCallString, "methodCallString");

        var methodUrl = this.GetMethodUrl(methodCallString);

        return this.CallFunction(parameters, method, handleResponseFunction, badResponseFunction, methodUrl);
    }

    /// <summary>
    /// Resolves the template with no arguments, then sends context as the request parameters, as a
    /// query string or a JSON body depending on method.
    /// </summary>
    public void Request(UrlTemplate urlTemplate, object context = null, RequestMethods method = RequestMethods.POST, Action<HttpResponseMessage> handleResponseAction = null)
    {
        Ensure.Argument.NotNull(urlTemplate, "urlTemplate");

        var methodCallString = urlTemplate.Resolve();
        var methodUrl = this.GetMethodUrl(methodCallString);

        CallAction(context, method, handleResponseAction, methodUrl);
    }

    public T Request<T>(UrlTemplate urlTemplate, object context = null, RequestMethods method = RequestMethods.POST, Func<HttpResponseMessage, T> handleResponseFunction = null, Func<HttpResponseMessage, T> badResponseFunction = null)
    {
        Ensure.Argument.NotNull(urlTemplate, "urlTemplate");

        var methodCallString = urlTemplate.Resolve();
        var methodUrl = this.GetMethodUrl(methodCallString);

        return this.CallFunction(context, method, handleResponseFunction, badResponseFunction, methodUrl);
    }

    /// <summary>
    /// Gives callers direct use of the shared client, so any change they make to its default
    /// headers affects every later request.
    /// </summary>
    public void DoWith(Action<HttpClient> action)
    {
        Ensure.Argument.NotNull(action, "action");

        action.Invoke(Client);
    }

    public T DoWith<T>(Func<HttpClient, T> func)
    {
        Ensure.Argument.NotNull(func, "");

        return func.Invoke(Client);
    }

    #endregion

    #region .Dispose

    /// <summary>
    /// Only the first call does any work, and SuppressFinalize stops the finalizer from running
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
      if (!_disposed)
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
    }

    /// <summary>
    /// The finalizer passes false, so only the disposed flag is set and no managed object is
    /// touched.
    /// </summary>
    ~JsonClientBase()
    {
      Dispose(false);
    }

    #endregion

    #region .Helper.Private

    /// <summary>
    /// GET and DELETE carry parameters in a query string appended to the path, while POST, PUT and
    /// PATCH send them as a JSON body. Any other enum value throws.
    /// </summary>
    private void CallAction(object parameters, RequestMethods method, Action<HttpResponseMessage> handleResponseAction, string methodUrl)
    {
        switch (method)
        {
            case RequestMethods.GET:
                methodUrl += GetQueryParameters(parameters);
                MakeGetRequest(methodUrl, handleResponseAction);
                break;
            case RequestMethods.POST:
                MakePostRequest(methodUrl, parameters, handleResponseAction);
                break;
            case RequestMethods.DELETE:
                methodUrl += GetQueryParameters(parameters);
                MakeDeleteRequest(methodUrl, handleResponseAction);
                break;
            case RequestMethods.PUT:
                MakePutRequest(methodUrl, parameters, handleResponseAction);
                break;
            case RequestMethods.PATCH:
                MakePatchRequest(methodUrl, parameters, handleResponseAction);
                break;
            default:
                throw new ArgumentOutOfRangeException("method");
        }
    }

    /// <summary>
    /// Routes requests the same way as CallAction but returns the value produced by the chosen
    /// response handler.
    /// </summary>
    private T CallFunction<T>(object parameters, RequestMethods method, Func<HttpResponseMessage, T> handleResponseFunction, Func<HttpResponseMessage, T> badResponseFunction, string methodUrl)
    {
        switch (method)
        {
            case RequestMethods.GET:
                methodUrl += GetQueryParameters(parameters);
                return MakeGetRequest(methodUrl, handleResponseFunction, badResponseFunction);
            case RequestMethods.POST:
                return MakePostRequest(methodUrl, parameters, handleResponseFunction, badResponseFunction);
            case RequestMethods.DELETE:
                methodUrl += GetQueryParameters(parameters);
                return MakeDeleteRequest(methodUrl, handleResponseFunction, badResponseFunction);
            case RequestMethods.PUT:
                return MakePutRequest(methodUrl, parameters, handleResponseFunction, badResponseFunction);
            case RequestMethods.PATCH:
                return MakePatchRequest(methodUrl, parameters, handleResponseFunction, badResponseFunction);
            default:
                throw new ArgumentOutOfRangeException("method");
        }
    }

    protected virtual HttpClient CreateClient(HttpMessageHandler innerHandler, DelegatingHandler[] delegatingHandlers)
    {
        // When delegating handlers are present, HttpClientFactory.Create chains them in front of
        // innerHandler; otherwise innerHandler is used alone.
        var client = (delegatingHandlers.IsAny())
                   ? HttpClientFactory.Create(innerHandler, delegatingHandlers)
                   : new HttpClient(innerHandler);
        
        client.BaseAddress = new Uri(Url.TrimEnd('/', ' ') + "/");
        client.DefaultRequestHeaders.Accept.Clear();
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(MediaType));
        // The key header is added only when IsNotNullOrTrimEmpty accepts the key.
        if (ApiKey.IsNotNullOrTrimEmpty())
        {
            client.DefaultRequestHeaders.Add("X-API-KEY", ApiKey);
        }

        return client;
    }

    protected virtual string GetMethodUrl(string methodCallString)
    {
        Ensure.Argument.NotNull(methodCallString, "");

        // Builds the relative path. With Api "api", Version "v1", Controller "orders" and call
        // "list/5" the result is "api/v1/orders/list/5", and a blank Controller gives
        // "api/v1/list/5".
        return (Api + "/" + Version + "/" + (Controller.IsNotNullOrTrimEmpty() ? Controller + "/" : "") + methodCallString);
    }

    protected virtual string GetQueryParameters(object parameters) {

		// Null parameters add nothing, so the path is sent unchanged.
		if (parameters == null) {
			return string.Empty;
		}

		// Otherwise the question mark is followed by the output of WebApiHelpers.ToQueryString,
		// called with a comma as its second argument.
		return "?" + WebApiHelpers.ToQueryString(parameters, ",");
	}

    protected virtual void Dispose(bool disposing)
    {
      // Managed resources are released only on an explicit Dispose, while the flag is set on both
      // paths.
      if (disposing)
      {
        if (Client != null)
          Client.Dispose();
        if (MessageHandler != null)
          MessageHandler.Dispose();
        if (DelegatingHandlers != null)
          foreach (var item in DelegatingHandlers)
            item.Dispose();
      }
      _disposed = true;
    }

    /// <summary>
    /// Default conversion for typed requests. A non-success status goes to badResponseFunction, or
    /// yields default(T), without reading the body.
    /// </summary>
    protected virtual T ReadResponse<T>(HttpResponseMessage response, Func<HttpResponseMessage, T> badResponseFunction = null)
    {
      Ensure.Argument.NotNull(response, "response");

      if (!response.IsSuccessStatusCode)
      {
            return badResponseFunction != null ? badResponseFunction.Invoke(response) : default(T);
      }

      // Blocks until the body is read as text. Only non-blank text is deserialized from JSON into
      // T, and an empty or blank body gives default(T).
      var content = response.Content.ReadAsStringAsync().Result;
      return content.IsNotNullOrTrimEmpty() ? content.DeserializeFromJson<T>() : default(T);
    }

    private void MakePostRequest(string methodUrl, object parameters, Action<HttpResponseMessage> handleResponseAction = null)
    {
        // Blocks on the send with .Result. The response is disposed as soon as the handler
        // returns, so the handler must copy anything it needs, as HttpClientException does with
        // the body.
        using (var response = Client.PostAsJsonAsync(methodUrl, parameters).Result)
        {
            if (handleResponseAction != null) 
                handleResponseAction(response);
        }
    }

    private T MakePostRequest<T>(string methodUrl, object parameters, Func<HttpResponseMessage, T> handleResponseFunction, Func<HttpResponseMessage, T> badResponseFunction = null)
    {
        using (var response = Client.PostAsJsonAsync(methodUrl, parameters).Result)
        {
            // The result, from either the caller's function or ReadResponse, is computed before the
            // response is disposed.
            return handleResponseFunction != null ? handleResponseFunction(response) : ReadResponse(response, badResponseFunction);
        }
    }

    private void MakeGetRequest(string methodUrl, Action<HttpResponseMessage> handleResponseAction = null)
    {
        using (var response = Client.GetAsync(methodUrl).Result)
        {
            if (handleResponseAction != null) handleResponseAction(response);
        }
    }

    private T MakeGetRequest<T>(string methodUrl, Func<HttpResponseMessage, T> handleResponseFunction, Func<HttpResponseMessage, T> badResponseFunction = null)
    {
        using (var response = Client.GetAsync(methodUrl).Result)
        {
            return handleResponseFunction != null ? handleResponseFunction(response) : ReadResponse(response, badResponseFunction);
        }
    }

    private T MakeDeleteRequest<T>(string methodUrl, Func<HttpResponseMessage, T> handleResponseFunction, Func<HttpResponseMessage, T> badResponseFunction = null)
    {
        using (var response = Client.DeleteAsync(methodUrl).Result)
        {
            return handleResponseFunction != null ? handleResponseFunction(response) : ReadResponse(response, badResponseFunction);
        }
    }

    private void MakeDeleteRequest(string methodUrl, Action<HttpResponseMessage> handleResponseAction)
    {
        using (var response = Client.DeleteAsync(methodUrl).Result)
        {
            if (handleResponseAction != null) handleResponseAction(response);
        }
    }

    private void MakePutRequest(string methodUrl, object parameters, Action<HttpResponseMessage> handleResponseAction)
    {
        using (var response = Client.PutAsJsonAsync(methodUrl, parameters).Result)
        {
            if (handleResponseAction != null) handleResponseAction(response);
        }
    }

    private T MakePutRequest<T>(string methodUrl, object parameters, Func<HttpResponseMessage, T> handleResponseFunction, Func<HttpResponseMessage, T> badResponseFunction = null)
    {
        using (var response = Client.PutAsJsonAsync(methodUrl, parameters).Result)
        {
            return handleResponseFunction != null ? handleResponseFunction(response) : ReadResponse(response, badResponseFunction);
        }
    }

    private void MakePatchRequest(string methodUrl, object parameters, Action<HttpResponseMessage> handleResponseAction)
    {
        // PATCH goes through WebApiExtensions.PatchAsJsonAsync with the body typed as object, so
        // parameters are sent the same way as in the PUT and POST paths.
        using (var response = WebApiExtensions.PatchAsJsonAsync<object>(Client, methodUrl, parameters).Result)
        {
            if (handleResponseAction != null) handleResponseAction(response);
        }
    }

    private T MakePatchRequest<T>(string methodUrl, object parameters, Func<HttpResponseMessage, T> handleResponseFunction, Func<HttpResponseMessage, T> badResponseFunction = null)
    {
        using (var response = WebApiExtensions.PatchAsJsonAsync<object>(Client, methodUrl, parameters).Result)
        {
            return handleResponseFunction != null ? handleResponseFunction(response) : ReadResponse(response, badResponseFunction);
        }
    }

    #endregion
  }

  #region .UrlTemplate

  /// <summary>
  /// Holds one URL template variable: its name, its explode flag, its prefix length and the
  /// operator it belongs to.
  /// </summary>
  internal class UrlTemplateVarSpec
  {
    private readonly UrlTemplateOperatorInfo _operatorInfo;
    public StringBuilder VarName = new StringBuilder();
    /// <summary>
    /// Starts as true, so ToString includes the operator's First value unless a caller clears this
    /// field.
    /// </summary>
    public bool First = true;
    public bool Explode;
    public int PrefixLength;

    public UrlTemplateVarSpec(UrlTemplateOperatorInfo operatorInfo)
    {
      this._operatorInfo = operatorInfo;
    }

    public UrlTemplateOperatorInfo OperatorInfo
    {
      get { return _operatorInfo; }
    }

    /// <summary>
    /// Renders the spec as template text. With First false, VarName "id", Explode true and
    /// PrefixLength 3 the result is "id*:3", and a PrefixLength of zero or less adds no suffix.
    /// </summary>
    public override string ToString()
    {
      var str = new StringBuilder();
      if (First)
        str.Append(_operatorInfo.First);
      str.Append(VarName.ToString());
      if (Explode)
        str.Append("*");
      if (PrefixLength > 0)
        str.Append(":" + PrefixLength);

      return str.ToString();
    }
  }

  #endregion
}
