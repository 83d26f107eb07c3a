// Stand-in for the sensor hub web service: it answers the library's GET requests with HTTP Basic
// credentials, building every reply from the data in instruments.json beside it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace SensorHub
{
    public class SensorHubServer
    {
        public JObject hub = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "instruments.json")));
        public HttpListener listener = new HttpListener();

        public void Start(int port)
        {
            // "+" takes any host name, so a request that came through a proxy for the demo host is served too.
            listener.Prefixes.Add("http://+:" + port + "/");
            listener.Start();
            Task.Run(() => {
                while (listener.IsListening) {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (HttpListenerException) { return; }
                    Answer(context);
                }
            });
        }

        void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            if (!Authorized(context.Request.Headers["Authorization"])) {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"sensorhub\"");
                response.Close();
                return;
            }
            var reply = Reply(context.Request);
            if (reply == null) {
                response.StatusCode = 404;
                response.Close();
                return;
            }
            var body = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            response.ContentType = "application/vnd.api+json";
            response.Close(body, false);
        }

        bool Authorized(string header)
        {
            if (header == null || !header.StartsWith("Basic ")) return false;
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
            return pair.Length == 2 && hub["users"].Any(u => (string)u["username"] == pair[0] && (string)u["password"] == pair[1]);
        }

        JObject Reply(HttpListenerRequest request)
        {
            var self = request.Url.GetLeftPart(UriPartial.Path);
            var parts = request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0] != "instruments") return null;
            if (parts.Length == 1)
                return new JObject(new JProperty("data", new JArray(hub["instruments"].Select(i => Resource(i, null)))));

            var instrument = hub["instruments"].FirstOrDefault(i => (string)i["id"] == parts[1]);
            if (instrument == null || parts.Length > 3) return null;
            if (parts.Length == 2)
                return new JObject(
                    new JProperty("data", Resource(instrument, new JObject(new JProperty("self", self)))),
                    new JProperty("included", new JArray(instrument["alarms"].Select(a => Resource(a, new JObject(new JProperty("related", self)))))));
            if (parts[2] != "displacement-values") return null;

            var start = request.QueryString["start_timestamp"];
            var end = request.QueryString["end_timestamp"];
            var readings = instrument["readings"].Where(r => (start == null || Time(r["timestamp"]) >= Time(start)) && (end == null || Time(r["timestamp"]) <= Time(end)));
            return new JObject(
                new JProperty("links", new JObject(new JProperty("self", request.Url.AbsoluteUri))),
                new JProperty("data", new JArray(readings.Select(r => new JObject(
                    new JProperty("type", "displacement-values"),
                    new JProperty("id", r["id"]),
                    new JProperty("attributes", new JObject(new JProperty("values", r["values"]))))))));
        }

        static JObject Resource(JToken item, JObject links)
        {
            var resource = new JObject(new JProperty("type", item["type"]), new JProperty("id", item["id"]), new JProperty("attributes", item["attributes"]));
            if (links != null) resource.Add("links", links);
            return resource;
        }

        static DateTime Time(JToken timestamp)
        {
            return DateTime.Parse((string)timestamp, CultureInfo.InvariantCulture);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8000;
            new SensorHubServer().Start(port);
            Console.WriteLine("Sensor hub stand-in listening on port " + port + "; Ctrl+C stops it.");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
