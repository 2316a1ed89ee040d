/*
 * Drives ItemsClient through IHttpClient and IHttpAsyncClient to create, read, query, update and
 * delete items. Other tests check HttpClientException details, the key header, how query strings
 * and bodies are built, the shared HttpClient handed out by DoWith, the JsonClientBase-derived
 * LegacyItemsClient and the helper functions. All tests share one service through the fixture, so
 * items created by one test stay visible to the others. Tests therefore use ids returned by Post
 * and names chosen per test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using CaldeDor.Configuration;
using CaldeDor.Services.Clients.WebAPI;
using Xunit;

namespace CaldeDor.Services.Clients.Tests
{
    public class WebApiTests : IClassFixture<WebApiFixture>
    {
        private readonly string _url;

        public WebApiTests(WebApiFixture fixture)
        {
            _url = fixture.Service.Url;
        }

        [Fact]
        public void SyncClientStoresReadsQueriesUpdatesAndDeletes()
        {
            IHttpClient client = new ItemsClient(_url);

            var bolt = client.Post<Item>("", new Item { Name = "bolt", Size = 3 });
            // Request with HttpMethod.Post behaves like Post and returns the stored item with its
            // new id.
            var nut = client.Request<Item>("", new Item { Name = "nut", Size = 1 }, HttpMethod.Post);

            Assert.Equal("bolt", client.Get<Item>(bolt.Id.ToString()).Name);
            // For GET, the anonymous object becomes the query Name=nut.
            Assert.Equal(new[] { nut.Id }, client.Get<List<Item>>("", new { Name = "nut" }).Select(i => i.Id));
            Assert.Equal(7, client.Put<Item>(nut.Id.ToString(), new Item { Name = "nut", Size = 7 }).Size);
            var patched = client.Patch<Item>(bolt.Id.ToString(), new { Size = 9 });
            // Only Size is sent in the PATCH, yet the reply keeps the Name stored earlier.
            Assert.Equal(new[] { "bolt", "9" }, new[] { patched.Name, patched.Size.ToString() });

            client.Delete(bolt.Id.ToString());

            // After deletion, Get throws and the exception carries the 404 status.
            Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<HttpClientException>(() => client.Get<Item>(bolt.Id.ToString())).StatusCode);
        }

        [Fact]
        public async Task AsyncClientStoresReadsQueriesUpdatesAndDeletes()
        {
            IHttpAsyncClient client = new ItemsClient(_url);

            var washer = await client.PostAsync<Item>("", new Item { Name = "washer", Size = 2 });

            Assert.Equal("washer", (await client.GetAsync<Item>(washer.Id.ToString())).Name);
            Assert.Single(await client.GetAsync<List<Item>>("", new { Id = washer.Id }));
            Assert.Equal(4, (await client.PutAsync<Item>(washer.Id.ToString(), new Item { Name = "washer", Size = 4 })).Size);
            Assert.Equal(5, (await client.PatchAsync<Item>(washer.Id.ToString(), new { Size = 5 })).Size);
            // A null body with HttpMethod.Get reads the item, showing the patch to 5 was stored.
            Assert.Equal(5, (await client.RequestAsync<Item>(washer.Id.ToString(), null, HttpMethod.Get)).Size);

            await client.DeleteAsync(washer.Id.ToString());

            var failure = await Assert.ThrowsAsync<HttpClientException>(() => client.GetAsync<Item>(washer.Id.ToString()));
            Assert.Equal(HttpStatusCode.NotFound, failure.StatusCode);
        }

        [Fact]
        public void FailedReplyRaisesHttpClientExceptionUnlessABadResponseActionIsGiven()
        {
            IHttpClient client = new ItemsClient(_url);

            // A non-success reply becomes HttpClientException, carrying the status, reason phrase,
            // response body text and the request that was sent.
            var failure = Assert.Throws<HttpClientException>(() => client.Get<Item>("999999"));

            Assert.Equal(HttpStatusCode.NotFound, failure.StatusCode);
            Assert.Equal("Not Found", failure.ReasonPhrase);
            Assert.Equal("No item with id 999999 in items.", failure.Content);
            Assert.EndsWith("/api/v1/items/999999", failure.HttpRequestMessage.RequestUri.ToString());

            HttpStatusCode? seen = null;
            // With badResponseAction given, nothing is thrown. The action receives the response
            // and the call returns null.
            Assert.Null(client.Get<Item>("999999", badResponseAction: r => seen = r.StatusCode));
            Assert.Equal(HttpStatusCode.NotFound, seen);
        }

        [Fact]
        public void KeyHeaderIsSentOnlyWhenAKeyIsGiven()
        {
            var keyed = new ItemsClient(_url);
            // An explicit null key means no X-API-KEY header, and the service answers 401.
            IHttpClient anonymous = new ItemsClient(_url, null);

            ((IHttpClient)keyed).Get<List<Item>>("");
            var failure = Assert.Throws<HttpClientException>(() => anonymous.Get<List<Item>>(""));

            // Only the keyed client's one request went through its own Recorder.
            Assert.Equal(new[] { WebApiFixture.Key }, keyed.Recorder.Requests.Single().Headers.GetValues("X-API-KEY"));
            Assert.Equal(HttpStatusCode.Unauthorized, failure.StatusCode);
            Assert.False(failure.HttpRequestMessage.Headers.Contains("X-API-KEY"));
        }

        [Fact]
        public void GetAndDeleteSendContextAsQueryWhileOtherMethodsSendABody()
        {
            var client = new ItemsClient(_url);
            IHttpClient http = client;
            var a = http.Post<Item>("", new Item { Name = "query-a" });
            // The recorded lines below show POST for this request, so a null method defaults to
            // POST.
            var b = http.Request<Item>("", new Item { Name = "query-b" }, null);
            http.Patch<Item>(a.Id.ToString(), new { Size = 1 });

            // An array value is joined with commas into one Name parameter, encoded as %2C.
            var both = http.Get<List<Item>>("", new { Name = new[] { "query-a", "query-b" } });
            // For DELETE the object is sent as a query, with no body, like GET.
            http.Delete("", new { Name = "query-b" });

            Assert.Equal(new[] { a.Id, b.Id }, both.Select(i => i.Id));
            // Bodies are serialized as JSON: every Item property is included, even defaults, while
            // an anonymous object sends only its own members.
            Assert.Equal(new[]
            {
                "POST /api/v1/items {\"Id\":0,\"Name\":\"query-a\",\"Size\":0}",
                "POST /api/v1/items {\"Id\":0,\"Name\":\"query-b\",\"Size\":0}",
                "PATCH /api/v1/items/" + a.Id + " {\"Size\":1}",
                "GET /api/v1/items?Name=query-a%2Cquery-b ",
                "DELETE /api/v1/items?Name=query-b "
            }, client.Recorder.Lines);
            // The DELETE by name removed query-b, so only a is left.
            Assert.Equal(new[] { a.Id }, http.Get<List<Item>>("", new { Name = new[] { "query-a", "query-b" } }).Select(i => i.Id));
        }

        [Fact]
        public void DoWithHandsTheSharedClientWhoseRequestsPassTheDelegatingHandlers()
        {
            var client = new ItemsClient(_url);

            // DoWith hands over the client's HttpClient. The relative path resolves against its
            // BaseAddress, and the request still passes through Recorder.
            var items = ((IHttpClient)client).DoWith(http => http.GetAsync("api/v1/items").Result);
            ((IHttpClient)client).DoWith(http => Assert.Equal(new Uri(_url), http.BaseAddress));

            Assert.Equal(HttpStatusCode.OK, items.StatusCode);
            Assert.Same(items.RequestMessage, client.Recorder.Requests.Single());
        }

        [Fact]
        public void LegacyJsonClientReadsTypedRepliesAndHandsBadReplies()
        {
            var client = new LegacyItemsClient(_url);

            var screw = client.Request<Item>("", new Item { Name = "screw", Size = 6 });
            var read = client.Request<Item>(screw.Id.ToString(), null, RequestMethods.GET);
            // The template fills {id} with the item's id to form the relative path.
            var byTemplate = client.Request<Item>(new UrlTemplate("{id}").AddParameter("id", screw.Id), new { Size = 8 }, RequestMethods.PATCH);
            // For the 404, badResponseFunction turns the response into an Item whose Name holds
            // the body text.
            var missing = client.Request<Item>("999999", null, RequestMethods.GET, badResponseFunction: r => new Item { Name = r.Content.ReadAsStringAsync().Result });
            // DoWith returns whatever the delegate returns, here the DELETE status.
            var status = client.DoWith(http => http.DeleteAsync("api/v1/items/" + screw.Id).Result.StatusCode);

            Assert.Equal("screw", read.Name);
            Assert.Equal(8, byTemplate.Size);
            Assert.Equal("No item with id 999999 in items.", missing.Name);
            Assert.Equal(HttpStatusCode.OK, status);
            // Without a badResponseFunction, the older client returns null for the deleted item
            // instead of throwing.
            Assert.Null(client.Request<Item>(screw.Id.ToString(), null, RequestMethods.GET));
        }

        [Fact]
        public async Task HelpersBuildQueryStringsMethodsAndPatchRequests()
        {
            // The separator argument joins list items, ";" encoded as %3B. DateTime is written in
            // ISO form, the space becomes %20 and the null Skipped property is left out.
            var query = new { Ids = new List<int> { 1, 2 }, When = new DateTime(2020, 1, 2, 3, 4, 5), Name = "a b", Skipped = (string)null };

            Assert.Equal("Ids=1%3B2&When=2020-01-02T03%3A04%3A05&Name=a%20b", query.ToQueryString(";"));
            // The default separator is a comma. Enums appear by name, and the null element in
            // Counts leaves nothing after its comma.
            Assert.Equal("Prices=10%2C20&Days=Monday%2CFriday&Counts=1%2C&Keys=" + Guid.Empty,
                new { Prices = new List<decimal> { 10m, 20m }, Days = new[] { DayOfWeek.Monday, DayOfWeek.Friday }, Counts = new List<int?> { 1, null }, Keys = new[] { Guid.Empty } }.ToQueryString());
            // The mapping ignores case, and HEAD, having no matching value, falls back to POST.
            Assert.Equal(RequestMethods.PATCH, WebApiHelpers.RequestMethod(new HttpMethod("patch")));
            Assert.Equal(RequestMethods.POST, WebApiHelpers.RequestMethod(HttpMethod.Head));
            Assert.Equal("PATCH", WebApiHelpers.Patch.Method);

            var client = new ItemsClient(_url);
            var nail = ((IHttpClient)client).Post<Item>("", new Item { Name = "nail" });
            var patched = await ((IHttpClient)client).DoWith(http => http.PatchAsJsonAsync("api/v1/items/" + nail.Id, new { Size = 2 }));

            Assert.Equal(HttpStatusCode.OK, patched.StatusCode);
            Assert.Contains("\"Size\":2", await patched.Content.ReadAsStringAsync());
            // Index 1 because the Post that created nail is request 0.
            Assert.Equal("PATCH", client.Recorder.Requests[1].Method.Method);
        }

        [Fact]
        public void AppSettingsReadTheApiUrlAndKey()
        {
            // These values come from the configuration file, not from the fixture's service.
            Assert.Equal("http://127.0.0.1:18080/", new AppSettings().ApiUrl());
            Assert.Equal("test-key", new AppSettings().ApiKey());
        }
    }

    public class LegacyItemsClient : JsonClientBase
    {
        public LegacyItemsClient(string url) : base(url, WebApiFixture.Key)
        {
        }

        /// <summary>
        /// Controller and Version give the same api/v1/items path that ItemsClient uses.
        /// </summary>
        protected override string Controller { get { return "items"; } }

        protected override string Version { get { return "v1"; } }
    }
}
