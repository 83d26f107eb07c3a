/*
 * Fetches instrument and displacement records from an HTTP JSON service and turns them into typed
 * objects. Each fetch method builds a URL from a SiteInfo's BaseUrl plus a resource path. It
 * passes that URL and the SiteInfo's credentials to GetWebResponce, then hands the returned body
 * text to Json.NET for one of the JsonObjects classes. Several methods also return the raw text
 * through an out parameter, so callers get both the parsed object and the exact JSON. Every
 * request is synchronous, and every body is also echoed to the console.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;
namespace DalveRen
{
    /// <summary>
    /// Holds no state, so its methods may be called in any order and each call makes its own
    /// request.
    /// </summary>
    public static class VelvoVoApiAccess
    {
        /// <summary>
        /// Follows the same steps as GetWebResponce, but with a fixed instrument URL and fixed
        /// credentials instead of parameters.
        /// </summary>
        public static string GetDataTest() {
            WebRequest request = WebRequest.Create("http://demo.sensorhub.example:8000/instruments/160561040/");
            request.Credentials = new NetworkCredential("demo", "demo");
            request.PreAuthenticate = true;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                Console.WriteLine(response.StatusDescription);

                // Process the reponse stream.
                Stream stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(stream);
                string responseFromServer = reader.ReadToEnd();
                Console.WriteLine(responseFromServer);

                // Cleaning up the streams.
                reader.Close();
                stream.Close();
                response.Close();
                return responseFromServer;
            }
        }

        /// <summary>
        /// Sends one GET request and returns the whole response body as a string. GetResponse
        /// throws a WebException on an error status or an unreachable host, so failures surface as
        /// exceptions rather than as an empty result. A URL with a non-HTTP scheme fails at the
        /// cast to HttpWebResponse.
        /// </summary>
        public static string GetWebResponce(string username, string password, string url)
        {
            WebRequest request = WebRequest.Create(url);
            request.Credentials = new NetworkCredential(username, password);
            // With PreAuthenticate set, later requests to the same URI path can send the
            // Authorization header at once instead of first waiting for a 401 challenge.
            request.PreAuthenticate = true;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // The status line and then the full body are written to standard output on every
                // call.
                Console.WriteLine(response.StatusDescription);

                // Process the reponse stream.
                Stream stream = response.GetResponseStream();
                // No encoding is given, so the reader detects a byte order mark and otherwise
                // decodes as UTF-8.
                StreamReader reader = new StreamReader(stream);
                string responseFromServer = reader.ReadToEnd();
                Console.WriteLine(responseFromServer);

                // Cleaning up the streams.
                reader.Close();
                // Closing the reader also closes the stream under it, and the using block disposes
                // the response again when return leaves it.
                stream.Close();
                response.Close();
                return responseFromServer;
            }
        }

        public static JsonObjects.Instrument GetInstrument(SiteInfo siteInfo, string id)
        {
            // BaseUrl is joined without adding a slash, so it must end with '/'. For example, id
            // "42" yields BaseUrl + "instruments/42/". The id goes in unescaped.
            var url = siteInfo.BaseUrl + "instruments/" + id + "/";
            var r = GetWebResponce(siteInfo.Username, siteInfo.Password, url);

            return JsonConvert.DeserializeObject<JsonObjects.Instrument>(r);
        }

        /// <summary>
        /// Round-trips the body through Instrument. Only the fields that class declares survive,
        /// and keys it lacks are dropped. Declared fields missing from the body come back as null,
        /// false or 0.
        /// </summary>
        public static string GetInstrumentAsText(SiteInfo siteInfo, string id)
        {
            var url = siteInfo.BaseUrl + "instruments/" + id + "/";
            var r = GetWebResponce(siteInfo.Username, siteInfo.Password, url);

            var result = JsonConvert.DeserializeObject<JsonObjects.Instrument>(r);
            return JsonConvert.SerializeObject(result, Formatting.Indented);
        }

        public static JsonObjects.Displacement GetDisplacements(SiteInfo siteInfo, string id, out string result)
        {
            var url = siteInfo.BaseUrl + "instruments/" + id + "/displacement-values/";
            // The raw JSON goes back through result, and the readings sit in
            // data[i].attributes.values of the parsed object.
            result = GetWebResponce(siteInfo.Username, siteInfo.Password, url);

            return JsonConvert.DeserializeObject<JsonObjects.Displacement>(result);
        }

        public static JsonObjects.Displacement GetDisplacementsWithTimeStamp(SiteInfo siteInfo, string startTS, string endTS, string id, out string result)
        {
            // startTS and endTS are escaped as query values, so reserved characters in them (such
            // as '+', '&' or '#') reach the server as they are. For example, "2020-01-01 10:00"
            // becomes "2020-01-01%2010%3A00".
            var url = (siteInfo.BaseUrl + "instruments/" + id + "/displacement-values/"
                + "?end_timestamp=" + Uri.EscapeDataString(endTS)
                + "&start_timestamp=" + Uri.EscapeDataString(startTS)).Replace(" ", "%20");
            // The Replace runs over the whole URL, so any space in BaseUrl or id also becomes %20.
            // end_timestamp is sent before start_timestamp.
            result = GetWebResponce(siteInfo.Username, siteInfo.Password, url);

            return JsonConvert.DeserializeObject<JsonObjects.Displacement>(result);
        }

        /// <summary>
        /// Expects a body whose top-level "data" key holds the instrument list. A missing key
        /// returns null, and a body that is the JSON literal null makes data.data throw a
        /// NullReferenceException.
        /// </summary>
        public static System.Collections.Generic.List<JsonObjects.RootInstrument> GetAllInstruments(SiteInfo siteInfo)
        {
            var url = siteInfo.BaseUrl + "instruments/";
            var result =GetWebResponce(siteInfo.Username, siteInfo.Password, url);
            var data = JsonConvert.DeserializeObject<RootData>(result);

            return data.data;
        }

        /// <summary>
        /// Reads the same URL as the two-argument GetInstrument, but into InstrumentFull, which
        /// also keeps the top-level "included" list.
        /// </summary>
        public static JsonObjects.InstrumentFull GetInstrument(SiteInfo siteInfo, string id, out string result)
        {
            var url = siteInfo.BaseUrl + "instruments/" + id + "/";
            result = GetWebResponce(siteInfo.Username, siteInfo.Password, url);

            return JsonConvert.DeserializeObject<JsonObjects.InstrumentFull>(result);
        }

        /// <summary>
        /// Serializes any object as indented JSON, and a null argument yields the text "null".
        /// </summary>
        public static string JsonToString<T>(T jsonResult)
        {
            return JsonConvert.SerializeObject(jsonResult, Formatting.Indented);
        }
    }

    /// <summary>
    /// Wrapper for the instrument-list body. Its field has no JsonProperty, so it binds to the JSON
    /// key "data" by name.
    /// </summary>
    public class RootData
    {
        public System.Collections.Generic.List<JsonObjects.RootInstrument> data;
    }

    /// <summary>
    /// Connection settings read by every fetch method. Each field starts with a built-in default
    /// and can be replaced per instance.
    /// </summary>
    public class SiteInfo
    {
        public string Username = "demo";
        public string Password = "demo";
        public string BaseUrl = "http://demo.sensorhub.example:8000/";
    }

    /// <summary>
    /// Plain classes that Json.NET fills from response bodies. Unattributed public fields bind to
    /// JSON keys by name, and JsonProperty maps hyphenated keys such as "channels-num" onto
    /// underscore names.
    /// </summary>
    public static class JsonObjects
    {
        /// <summary>
        /// One entry of the list returned by GetAllInstruments.
        /// </summary>
        public class RootInstrument
        {
            public string id;
            public Attributes attributes;
            public string type;
        }

        /// <summary>
        /// Target of the two-argument GetInstrument and GetInstrumentAsText, expecting top-level
        /// "id" and "data" keys.
        /// </summary>
        public class Instrument
        {
            public string id;
            public Data data;
        }

        public class Data
        {
            public string id;
            public Attributes attributes;
            public Links links;
        }

        /// <summary>
        /// Shared by RootInstrument, Data and InstrumentData. Most measurements, such as depth and
        /// azimuth, are held as strings. When a key is absent, the bool and int fields stay false
        /// or 0, which cannot be told apart from a sent false or 0.
        /// </summary>
        public class Attributes
        {
            public bool active;
            public string azimuth;
            public string borehole;
            public bool bulbed;
            [JsonProperty("channels-num")]
            public int channels_num;
            public string depth;
            public string dip;
            public string east;
            [JsonProperty("elastic-limit-fce")]
            public string elastic_limit_fce;
            [JsonProperty("elastic-limit-pct")]
            public string elastic_limit_pct;
            [JsonProperty("gauge-length")]
            public string gauge_length;
            [JsonProperty("head-exclusion-length")]
            public string head_exclusion_length;
            [JsonProperty("install-date")]
            public string install_date;
            [JsonProperty("installed-by")]
            public string installed_by;
            [JsonProperty("instrument-length")]
            public string instrument_length;
            [JsonProperty("instrument-stiffness")]
            public string instrument_stiffness;
            [JsonProperty("instrument-type-id")]
            public int instrument_type_id;
            public string level;
            public string location;
            public string name;
            public string north;
            public string notes;
            [JsonProperty("plastic-limit-fce")]
            public string plastic_limit_fce;
            [JsonProperty("plastic-limit-pct")]
            public string plastic_limit_pct;
            public string plated;
            [JsonProperty("ports-num")]
            public string ports_num;
            public string project;
            public string purpose;
            [JsonProperty("reference-anchor")]
            public string reference_anchor;
            public string stacked;
            [JsonProperty("stroke-length")]
            public string stroke_length;
            [JsonProperty("ultimate-limit-fce")]
            public string ultimate_limit_fce;
            [JsonProperty("ultimate-limit-pct")]
            public string ultimate_limit_pct;
            [JsonProperty("zero-timestamp")]
            public string zero_timestamp;
        }

        /// <summary>
        /// The link strings are kept as sent, and no method here follows them.
        /// </summary>
        public class Links
        {
            public string self;
            public string related;
        }

        /// <summary>
        /// Result of both displacement fetches, with each DisplacementData holding one set of
        /// readings.
        /// </summary>
        public class Displacement
        {
            public Links links;
            public System.Collections.Generic.List<DisplacementData> data;
        }

        public class DisplacementData
        {
            public string type;
            public string id;
            public DisplacementAttributes attributes;
        }

        public class DisplacementAttributes
        {
            /// <summary>
            /// A missing "values" key leaves this list null rather than empty.
            /// </summary>
            public System.Collections.Generic.List<double> values;
        }

        public class InstrumentFull
        {
            public InstrumentData data;
            public System.Collections.Generic.List<InstrumentIncluded> included;
        }

        public class InstrumentData
        {
            public string type;
            public string id;
            public Attributes attributes;
            public Links links;
        }

        /// <summary>
        /// One record from the "included" list of InstrumentFull, with its own attributes and
        /// links.
        /// </summary>
        public class InstrumentIncluded
        {
            public string type;
            public string id;
            public InstrumentIncludedAttributes attributes;
            public Links links;
        }

        public class InstrumentIncludedAttributes
        {
            /// <summary>
            /// Each bool here stays false when its key is missing, and each double stays 0.
            /// </summary>
            [JsonProperty("is-perm")]
            public bool is_perm;

            [JsonProperty("is-active")]
            public bool is_active;

            [JsonProperty("is-triggered")]
            public bool is_triggered;

            [JsonProperty("is-handled")]
            public bool is_handled;

            public bool repeats;

            [JsonProperty("repeat-window")]
            public string repeat_window;

            [JsonProperty("init-trigger-stamp")]
            public string init_trigger_stamp;

            [JsonProperty("handle-stamp")]
            public string handle_stamp;

            public string metric;
            public string direction;
            public double value;
            public string severity;
            public string response;
            public string target;
            public string message;

            [JsonProperty("window-type")]
            public string window_type;

            [JsonProperty("window-length")]
            public double window_length;

            public bool inverted;

            [JsonProperty("ref-anchor")]
            public string ref_anchor;

            public string method;
            public string creator;

            [JsonProperty("creation-date")]
            public string creation_date;

            public double number;
            public double distance;
            public string title;
        }
    }
}
