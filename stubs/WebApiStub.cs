/*
 * Stand-in for a remote JSON Web API that the clients call; not part of the library. It keeps an
 * in-memory store of JSON objects under api/{version}/{collection}: POST stores the body with a
 * new Id, GET reads one by id or queries by the query string, PUT replaces, PATCH merges and
 * DELETE removes. Started with a key, it answers 401 to requests without that X-API-KEY.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    /// <summary>
    /// An HttpListener loop on a pool task takes requests until GetContext throws, as it does once
    /// Dispose closes the listener, and answers each one on its own task. That task reads the whole
    /// body as UTF-8, applies the key check, writes the JSON or text reply, and closes the response
    /// in a finally block. Handle maps api/{version}/{collection}[/{id}] to a dictionary that is
    /// created on first use, all under one lock on the collection map. A single counter numbers
    /// posted items across every collection, so ids never repeat between collections. Query
    /// matching compares item values as invariant-culture text and ignores case.
    /// </summary>
    public class WebApiStub : IDisposable
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _apiKey;
        private readonly Dictionary<string, Dictionary<int, JObject>> _collections = new Dictionary<string, Dictionary<int, JObject>>();
        private int _lastId;

        public string Url { get; private set; }

        public WebApiStub(int port, string apiKey = null)
        {
            _apiKey = apiKey;
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(() => Listen());
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();

                int status;
                var reply = _apiKey != null && request.Headers["X-API-KEY"] != _apiKey
                    ? Text(out status, 401, "Missing or wrong X-API-KEY.")
                    : Handle(request.HttpMethod, request.Url.AbsolutePath, request.QueryString, body, out status);

                var json = reply as JToken;
                response.StatusCode = status;
                response.ContentType = json != null ? "application/json" : "text/plain";
                var bytes = Encoding.UTF8.GetBytes(json != null ? json.ToString(Formatting.None) : (string)reply);
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>
        /// Computes the reply, a JSON token or a text, to one request.
        /// </summary>
        private object Handle(string method, string path, NameValueCollection query, string body, out int status)
        {
            var segments = path.Trim('/').Split('/');
            if (segments.Length < 3 || segments.Length > 4 || segments[0] != "api")
                return Text(out status, 404, "No resource at " + path + ".");

            int id = 0;
            if (segments.Length == 4 && !int.TryParse(segments[3], out id))
                return Text(out status, 404, "No item with id " + segments[3] + ".");

            JObject item = null;
            if (method == "POST" || method == "PUT" || method == "PATCH")
            {
                try
                {
                    item = JsonConvert.DeserializeObject<JObject>(body, Settings);
                }
                catch (JsonException e)
                {
                    return Text(out status, 400, "The body is not a JSON object: " + e.Message);
                }
                if (item == null)
                    return Text(out status, 400, "The body is empty.");
            }

            lock (_collections)
            {
                var name = segments[1] + "/" + segments[2];
                Dictionary<int, JObject> items;
                if (!_collections.TryGetValue(name, out items))
                    _collections[name] = items = new Dictionary<int, JObject>();

                status = 200;
                if (segments.Length == 3)
                {
                    switch (method)
                    {
                        case "POST":
                            item["Id"] = ++_lastId;
                            items[_lastId] = item;
                            status = 201;
                            return item;
                        case "GET":
                            return new JArray(items.Values.Where(i => Matches(i, query)));
                        case "DELETE":
                            var removed = items.Where(i => Matches(i.Value, query)).ToList();
                            removed.ForEach(i => items.Remove(i.Key));
                            return new JArray(removed.Select(i => i.Value));
                        default:
                            return Text(out status, 405, method + " needs an id.");
                    }
                }

                JObject stored;
                if (!items.TryGetValue(id, out stored))
                    return Text(out status, 404, "No item with id " + id + " in " + segments[2] + ".");

                switch (method)
                {
                    case "GET":
                        return stored;
                    case "PUT":
                        item["Id"] = id;
                        return items[id] = item;
                    case "PATCH":
                        foreach (var property in item.Properties().Where(p => p.Name != "Id"))
                            stored[property.Name] = property.Value;
                        return stored;
                    case "DELETE":
                        items.Remove(id);
                        return stored;
                    default:
                        return Text(out status, 405, method + " is not allowed on an item.");
                }
            }
        }

        /// <summary>
        /// True when the item has every pair of the query; a comma list matches any of its values.
        /// </summary>
        private static bool Matches(JObject item, NameValueCollection query)
        {
            return query.AllKeys.Where(key => key != null).All(key =>
            {
                var value = item.GetValue(key, StringComparison.OrdinalIgnoreCase) as JValue;
                var text = value == null ? null : Convert.ToString(value.Value, CultureInfo.InvariantCulture);
                return query[key].Split(',').Any(v => string.Equals(v, text, StringComparison.OrdinalIgnoreCase));
            });
        }

        private static string Text(out int status, int code, string text)
        {
            status = code;
            return text;
        }
    }
}
