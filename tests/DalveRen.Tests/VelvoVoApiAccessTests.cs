using System.Linq;
using System.Net;
using System.Net.Sockets;
using DalveRen;
using Newtonsoft.Json.Linq;
using SensorHub;
using Xunit;
namespace DalveRen.Tests
{
    // Every test reads the stand-in sensor hub (stubs/SensorHub), started once on a free port.
    public class VelvoVoApiAccessTests
    {
        /// <summary>
        /// The static constructor builds this once, and all tests that take a site share it.
        /// </summary>
        static readonly SiteInfo site;

        static VelvoVoApiAccessTests()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            new SensorHubServer().Start(port);
            // GetDataTest keeps its demo URL: the proxy setting sends it to the stand-in.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            // The trailing slash is needed because tests append relative paths such as
            // instruments/160561041/ straight onto BaseUrl.
            site = new SiteInfo { BaseUrl = "http://127.0.0.1:" + port + "/" };
        }

        [Fact]
        public void GetDataTest_ReadsTheDemoInstrumentWithTheDemoCredentials()
        {
            var reply = JObject.Parse(VelvoVoApiAccess.GetDataTest());
            Assert.Equal("160561040", (string)reply["data"]["id"]);
        }

        [Fact]
        public void GetWebResponce_GivesBackTheBodyOfAnAuthenticatedGet()
        {
            var reply = JObject.Parse(VelvoVoApiAccess.GetWebResponce("demo", "demo", site.BaseUrl + "instruments/160561041/"));
            Assert.Equal("Demo piezometer", (string)reply["data"]["attributes"]["name"]);
        }

        [Fact]
        public void GetAllInstruments_ListsEveryInstrument()
        {
            var instruments = VelvoVoApiAccess.GetAllInstruments(site);
            Assert.Equal(new[] { "160561040", "160561041" }, instruments.Select(i => i.id));
            Assert.Equal(3, instruments[0].attributes.channels_num);
        }

        [Fact]
        public void GetInstrument_ParsesTheInstrument()
        {
            var instrument = VelvoVoApiAccess.GetInstrument(site, "160561040");
            Assert.Equal("160561040", instrument.data.id);
            Assert.Equal(7, instrument.data.attributes.instrument_type_id);
            Assert.Equal("2019-06-14", instrument.data.attributes.install_date);
            Assert.EndsWith("/instruments/160561040/", instrument.data.links.self);
        }

        [Fact]
        public void GetInstrumentAsText_GivesIndentedJson()
        {
            var text = VelvoVoApiAccess.GetInstrumentAsText(site, "160561040");
            Assert.Contains("\n", text);
            Assert.Equal("Demo extensometer", (string)JObject.Parse(text)["data"]["attributes"]["name"]);
        }

        [Fact]
        public void GetInstrument_WithResult_KeepsTheIncludedAlarmsAndTheRawReply()
        {
            var instrument = VelvoVoApiAccess.GetInstrument(site, "160561040", out string result);
            var alarm = instrument.included.Single();
            Assert.Equal("9001", alarm.id);
            Assert.True(alarm.attributes.is_triggered);
            Assert.Equal(2.5, alarm.attributes.value);
            // The out result holds the raw reply text, so the alarm id must also be readable from
            // it directly.
            Assert.Equal("9001", (string)JObject.Parse(result)["included"][0]["id"]);
        }

        [Fact]
        public void GetDisplacements_GivesEveryReading()
        {
            var readings = VelvoVoApiAccess.GetDisplacements(site, "160561040", out string result);
            Assert.Equal(new[] { "1", "2", "3", "4" }, readings.data.Select(d => d.id));
            Assert.Equal(new[] { 0.4, 0.9, 1.2 }, readings.data[1].attributes.values);
            Assert.Contains("displacement-values", result);
        }

        [Fact]
        public void GetDisplacementsWithTimeStamp_LeavesOutReadingsOutsideTheWindow()
        {
            var readings = VelvoVoApiAccess.GetDisplacementsWithTimeStamp(site, "2020-01-01 10:00", "2020-01-01 11:00", "160561040", out string result);
            Assert.Equal(new[] { "2", "3" }, readings.data.Select(d => d.id));
        }

        [Fact]
        public void JsonToString_GivesAnyResultAsIndentedJson()
        {
            var text = VelvoVoApiAccess.JsonToString(VelvoVoApiAccess.GetAllInstruments(site));
            Assert.Contains("\n", text);
            Assert.Equal("160561041", (string)JArray.Parse(text)[1]["id"]);
        }

        [Fact]
        public void WrongCredentialsAndUnknownIds_EndInAWebException()
        {
            var denied = Assert.Throws<WebException>(() => VelvoVoApiAccess.GetWebResponce("demo", "wrong", site.BaseUrl + "instruments/"));
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)denied.Response).StatusCode);
            var unknown = Assert.Throws<WebException>(() => VelvoVoApiAccess.GetInstrument(site, "999"));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)unknown.Response).StatusCode);
        }
    }
}
