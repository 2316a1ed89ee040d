/*
 * Wraps a failed HTTP reply as an exception that keeps the response, its request and its body
 * text. The body is read once, synchronously, in the constructor, so Content stays available after
 * the response is disposed.
 */
using System.Net;
using System.Net.Http;
using CaldeDor.Exceptions;

namespace CaldeDor.Services.Clients.WebAPI
{
  /// <summary>
  /// This class represents a failed http client request.
  /// </summary>
  public class HttpClientException : DraririxException
  {
    public HttpResponseMessage Response { get; set; }
    /// <summary>
    /// StatusCode and ReasonPhrase are read from Response on every access rather than stored.
    /// </summary>
    public HttpStatusCode StatusCode { get { return Response.StatusCode; } }
    public string ReasonPhrase { get { return Response.ReasonPhrase; } }
    public string Content { get; set; }
    public HttpRequestMessage HttpRequestMessage { get; set; }

    public HttpClientException(HttpResponseMessage response)
    {
        Ensure.Argument.NotNull(response, "response");

        this.Response = response;
        this.Content = response.Content != null ? response.Content.ReadAsStringAsync().Result : string.Empty;
        this.HttpRequestMessage = response.RequestMessage;
    }
  }
}
