// Stand-in for a Gotify server (none is served by any registry here). It serves only what
// Winify's GotifyConnection calls, GET /application and GET /application/<id>/message with limit,
// since and paging as Gotify does them, computed from a JSON data file of applications and
// messages, behind the HTTP basic-auth user and password that the file names.
// Usage: GotifyServer.exe <port> <data.json>   (listens on 127.0.0.1)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace GotifyServer
{
    public sealed class GotifyServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly JObject _data;

        public GotifyServer(int port, string dataFile)
        {
            _data = JObject.Parse(File.ReadAllText(dataFile));
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (new GotifyServer(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine($"Gotify stand-in listening on http://127.0.0.1:{args[0]}/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        void Serve()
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

                var (status, body) = Answer(context.Request);
                var bytes = Encoding.UTF8.GetBytes(body.ToString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static JObject Error(int code, string error, string description) =>
            new JObject { ["error"] = error, ["errorCode"] = code, ["errorDescription"] = description };

        (int, JToken) Answer(HttpListenerRequest request)
        {
            var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_data["user"]}:{_data["password"]}"));
            // Only basic auth with the data file's user and password is accepted here; Gotify also
            // takes client tokens, as an X-Gotify-Key header or a token query parameter.
            if (request.Headers["Authorization"] != expected)
            {
                return (401, Error(401, "Unauthorized", "you need to provide a valid access token or user credentials to access this api"));
            }

            var path = request.Url.AbsolutePath.TrimEnd('/');
            if (request.HttpMethod == "GET" && path == "/application")
            {
                return (200, _data["applications"]);
            }

            var match = Regex.Match(path, @"^/application/(\d+)/message$");
            if (request.HttpMethod != "GET" || !match.Success)
            {
                // Every other path or method gets 404 here, while Gotify serves many more
                // endpoints, such as posting and deleting messages.
                return (404, Error(404, "Not Found", "page not found"));
            }

            var appId = int.Parse(match.Groups[1].Value);
            if (!_data["applications"].Any(application => (int)application["id"] == appId))
            {
                return (404, Error(404, "Not Found", "app does not exist"));
            }

            var limit = int.TryParse(request.QueryString["limit"], out var l) ? l : 100;
            var since = int.TryParse(request.QueryString["since"], out var s) ? s : 0;
            if (limit < 1 || limit > 200 || since < 0)
            {
                return (400, Error(400, "Bad Request", "limit must be 1 to 200 and since not negative"));
            }

            var older = _data["messages"]
                .Where(message => (int)message["appid"] == appId && (since == 0 || (int)message["id"] < since))
                .OrderByDescending(message => (int)message["id"])
                .ToList();
            var page = older.Take(limit).ToList();
            var pageSince = page.Count > 0 ? (int)page.Last()["id"] : 0;
            var paging = new JObject { ["size"] = page.Count, ["since"] = pageSince, ["limit"] = limit };
            if (older.Count > limit)
            {
                paging["next"] = $"http://{request.Url.Authority}/application/{appId}/message?limit={limit}&since={pageSince}";
            }

            return (200, new JObject { ["paging"] = paging, ["messages"] = new JArray(page) });
        }

        public void Dispose() => _listener.Close();
    }
}
