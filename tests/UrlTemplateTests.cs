/*
 * Checks UrlTemplate in two ways. An end-to-end test posts an item to the service whose Url the
 * fixture supplies, then reads it back by id and by query through templates. A table test resolves
 * each example expression of RFC 6570, section 3.2, against one shared set of variables and
 * compares all the results in order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CaldeDor.Services.Clients.WebAPI;
using Xunit;

namespace CaldeDor.Services.Clients.Tests
{
    public class UrlTemplateTests : IClassFixture<WebApiFixture>
    {
        private readonly string _url;

        public UrlTemplateTests(WebApiFixture fixture)
        {
            // xUnit creates one fixture for the class and passes it to every test, so both tests
            // talk to the same service.
            _url = fixture.Service.Url;
        }

        [Fact]
        public async Task RequestsThroughATemplateReachTheResolvedPath()
        {
            var client = new ItemsClient(_url);
            // The returned item carries the Id the service assigned, and the next line reads it
            // back through a {id} template.
            var rivet = ((IHttpClient)client).Post<Item>("", new Item { Name = "rivet pin", Size = 4 });

            var read = ((IHttpClient)client).Get<Item>(new UrlTemplate("{id}").AddParameter("id", rivet.Id));
            // {?Name,Size} resolves to ?Name=rivet%20pin&Size=4. The space becomes %20 because ?
            // keeps no reserved characters, and the int 4 goes through ToText.
            var found = await ((IHttpAsyncClient)client).GetAsync<List<Item>>(new UrlTemplate("{?Name,Size}").AddParameters(new { Name = "rivet pin", Size = 4 }));

            Assert.Equal("rivet pin", read.Name);
            // Exactly one item may match both pairs; any other stored item with the same Name and
            // Size would fail this.
            Assert.Equal(new[] { rivet.Id }, found.Select(i => i.Id));
            // Lines[2] is the third request, the query, after the post and the read by id.
            Assert.Equal("GET /api/v1/items/?Name=rivet%20pin&Size=4 ", client.Recorder.Lines[2]);
        }

        /// <summary>
        /// The examples of RFC 6570, section 3.2.
        /// </summary>
        [Fact]
        public void ResolveExpandsEveryOperatorAsRfc6570Says()
        {
            var cases = new Dictionary<string, string>
            {
                { "{var}", "value" }, { "{hello}", "Hello%20World%21" }, { "{half}", "50%25" }, { "O{empty}X", "OX" },
                { "O{undef}X", "OX" }, { "{x,hello,y}", "1024,Hello%20World%21,768" }, { "?{x,empty}", "?1024," },
                { "?{undef,y}", "?768" }, { "{var:3}", "val" }, { "{var:30}", "value" }, { "{list}", "red,green,blue" },
                { "{list*}", "red,green,blue" }, { "{keys}", "semi,%3B,dot,.,comma,%2C" }, { "{keys*}", "semi=%3B,dot=.,comma=%2C" },
                { "{+hello}", "Hello%20World!" }, { "{+half}", "50%25" }, { "{base}index", "http%3A%2F%2Fexample.com%2Fhome%2Findex" },
                { "{+base}index", "http://example.com/home/index" }, { "here?ref={+path}", "here?ref=/foo/bar" },
                { "{+path:6}/here", "/foo/b/here" }, { "{+keys*}", "semi=;,dot=.,comma=," }, { "foo{#empty}", "foo#" },
                { "foo{#undef}", "foo" }, { "{#path,x}/here", "#/foo/bar,1024/here" }, { "{#keys*}", "#semi=;,dot=.,comma=," },
                { "{.who,who}", ".fred.fred" }, { "www{.dom*}", "www.example.com" }, { "X{.empty}", "X." },
                { "X{.list}", "X.red,green,blue" }, { "X{.keys*}", "X.semi=%3B.dot=..comma=%2C" }, { "X{.empty_keys*}", "X" },
                { "{/who,dub}", "/fred/me%2Ftoo" }, { "{/var,empty}", "/value/" }, { "{/var:1,var}", "/v/value" },
                { "{/list*,path:4}", "/red/green/blue/%2Ffoo" }, { "{/keys*}", "/semi=%3B/dot=./comma=%2C" },
                { "{;v,empty,who}", ";v=6;empty;who=fred" }, { "{;x,y,undef}", ";x=1024;y=768" }, { "{;hello:5}", ";hello=Hello" },
                { "{;list*}", ";list=red;list=green;list=blue" }, { "{;keys}", ";keys=semi,%3B,dot,.,comma,%2C" },
                { "{;keys*}", ";semi=%3B;dot=.;comma=%2C" }, { "{?x,y,empty}", "?x=1024&y=768&empty=" }, { "{?var:3}", "?var=val" },
                { "{?list}", "?list=red,green,blue" }, { "{?list*}", "?list=red&list=green&list=blue" },
                { "{?keys*}", "?semi=%3B&dot=.&comma=%2C" }, { "?fixed=yes{&x}", "?fixed=yes&x=1024" },
                { "{&list*}", "&list=red&list=green&list=blue" }, { "{&keys}", "&keys=semi,%3B,dot,.,comma,%2C" },
                { "items{/id}{?fields*}", "items/7?fields=a&fields=b" }
            };

            // All templates share these variables. undef is null and empty_keys an empty map, so
            // both are undefined, while empty is "" and stays defined. @base escapes the C#
            // keyword base.
            var resolved = cases.Keys.Select(template => new UrlTemplate(template).AddParameters(new
            {
                dom = new[] { "example", "com" }, dub = "me/too", hello = "Hello World!", half = "50%", var = "value",
                who = "fred", @base = "http://example.com/home/", path = "/foo/bar", list = new List<string> { "red", "green", "blue" },
                keys = new Dictionary<string, string> { { "semi", ";" }, { "dot", "." }, { "comma", "," } }, v = 6, x = 1024, y = 768,
                empty = "", empty_keys = new Dictionary<string, string>(), undef = (string)null, id = 7, fields = new[] { "a", "b" }
            }).Resolve());

            // Keys and Values of one Dictionary enumerate in the same order, so each resolved
            // string lines up with its expected value.
            Assert.Equal(cases.Values, resolved);
        }
    }
}
