/*
 * Starts the Web API service on a free loopback port for WebApiTests and defines the Item model
 * and ItemsClient. ItemsClient routes every request through RecordingHandler, which records each
 * request object and a one-line summary so tests can check headers, paths, queries and bodies.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CaldeDor.Services.Clients.WebAPI;
using Stubs;

namespace CaldeDor.Services.Clients.Tests
{
    /// <summary>
    /// The stand-in Web API service on a free port, requiring the key "test-key".
    /// </summary>
    public class WebApiFixture : IDisposable
    {
        public const string Key = "test-key";

        public WebApiStub Service { get; private set; }

        public WebApiFixture()
        {
            // Binding to port 0 lets the operating system choose a free port. The probe then stops
            // so the service can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Service = new WebApiStub(port, Key);
        }

        public void Dispose()
        {
            Service.Dispose();
        }
    }

    public class Item
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Size { get; set; }
    }

    /// <summary>
    /// A client of api/v1/items as a user writes it, with a handler that records each request.
    /// </summary>
    public class ItemsClient : HttpClientBase
    {
        public readonly RecordingHandler Recorder = new RecordingHandler();

        /// <summary>
        /// The key defaults to the fixture's key. Passing null explicitly gives a client that sends
        /// no key header.
        /// </summary>
        public ItemsClient(string url, string apiKey = WebApiFixture.Key) : base(url, apiKey)
        {
        }

        protected override string Version { get { return "v1"; } }

        protected override string Controller { get { return "items"; } }

        /// <summary>
        /// Putting Recorder in the handler array places it in the pipeline of every request the
        /// base sends.
        /// </summary>
        protected override DelegatingHandler[] DelegatingHandlers { get { return new DelegatingHandler[] { Recorder }; } }
    }

    public class RecordingHandler : DelegatingHandler
    {
        public readonly List<HttpRequestMessage> Requests = new List<HttpRequestMessage>();
        public readonly List<string> Lines = new List<string>();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            // Each line is method, path with query, a space, then the body, or an empty string
            // when there is no content, so a bodiless request ends with a trailing space. The body
            // is read before the request is passed on.
            Lines.Add(request.Method + " " + request.RequestUri.PathAndQuery + " " + (request.Content == null ? "" : await request.Content.ReadAsStringAsync()));
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
