using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;
using static LiveArrangerNativeHost.Tests.HostFixture;

namespace LiveArrangerNativeHost.Tests
{
    /// <summary>Relay items the host pulls from localhost:5173.</summary>
    [Collection("host")]
    public class RelayTests
    {
        readonly HostFixture h;
        public RelayTests(HostFixture h) { this.h = h; }

        static string Item(long id, string type, string payload)
        {
            return "{\"id\":" + id + ",\"type\":\"" + type + "\",\"payload\":\"" + payload + "\",\"pluginName\":\"\",\"channelKey\":\"\"}";
        }

        [Fact]
        public void Scan_report_reaches_the_relay_with_the_scanned_folders_and_plugins()
        {
            h.EnsureRelay();
            string dir = h.Instruments(), report = Path.Combine(Path.GetDirectoryName(h.RelayExe), "report-scan.json");
            File.Delete(report);

            h.Get("/rescan-vst");

            Dictionary<string, object> r = null;
            Assert.True(WaitUntil(() => (r = Json(File.ReadAllText(report))) != null, 10000), "no scan report");
            Assert.Contains(dir, ((object[])r["scannedPaths"]).Cast<string>());
            Assert.Contains(((object[])r["plugins"]).Select(Obj), p => (string)p["name"] == "Glass Bells" && (string)p["filePath"] == Path.Combine(dir, "Glass Bells.vst3"));
        }

        [Fact]
        public void Relay_item_is_acted_on_once_even_when_served_again()
        {
            h.EnsureRelay();
            string map = "{\"60\":62}|{\"64\":65}", mapFile = Path.Combine(h.AppDir, "vst_scaler_map.txt");
            using (var wc = new WebClient())
                wc.UploadValues("http://localhost:5173/api/vst/bridge-push", new NameValueCollection { { "type", "SCALER_MAP" }, { "payload", map } });
            Assert.True(WaitUntil(() => File.ReadAllText(mapFile) == map, 10000), "payload with braces not applied whole");

            using (var tap = new PipeTap("T5RELAY"))
            {
                long id;
                using (var wc = new WebClient())
                {
                    string pushed = Encoding.UTF8.GetString(wc.UploadValues("http://localhost:5173/api/vst/bridge-push",
                        new NameValueCollection { { "type", "MIDI" }, { "payload", "104:0:100:T5RELAY" } }));
                    id = Convert.ToInt64(Json(pushed)["id"]);
                }
                Assert.True(tap.WaitFor("90 68 64", 10000), "relay item not acted on: " + tap.Hex);

                // A relay that ignores since= and serves that item (same id) on every pull.
                h.StopRelay();
                var pulls = new List<string>();
                string items = Item(id, "MIDI", "104:0:100:T5RELAY");
                HttpListener listener = null;
                Assert.True(WaitUntil(() =>
                {
                    var l = new HttpListener();
                    l.Prefixes.Add("http://localhost:5173/");
                    try { l.Start(); } catch { l.Close(); throw; }
                    listener = l;
                    return true;
                }, 15000), "cannot listen on 5173");
                var serve = new Thread(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext c;
                        try { c = listener.GetContext(); } catch { return; }
                        string path = c.Request.Url.AbsolutePath, body = "{\"ok\":true}";
                        if (path == "/api/vst/bridge-pull") { lock (pulls) pulls.Add(c.Request.Url.Query); body = "{\"items\":[" + items + "]}"; }
                        else if (path != "/api/vst/report-scan") c.Response.StatusCode = 404;
                        byte[] b = Encoding.UTF8.GetBytes(body);
                        try { c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close(); } catch { }
                    }
                }) { IsBackground = true };
                serve.Start();
                try
                {
                    Func<long, int> pullsSince = n => { lock (pulls) return pulls.Count(q => q.Contains("since=" + n + "&")); };
                    Assert.True(WaitUntil(() => pullsSince(id) >= 5, 15000), "the host does not pull");
                    Assert.Equal(1, PipeTap.Count(tap.Hex, "90 68 64"));

                    items += "," + Item(id + 1, "MIDI", "105:0:100:T5RELAY");
                    Assert.True(tap.WaitFor("90 69 64", 10000), "next relay item not acted on");
                    Assert.True(WaitUntil(() => pullsSince(id + 1) >= 5, 15000));
                    Assert.Equal(1, PipeTap.Count(tap.Hex, "90 68 64"));
                    Assert.Equal(1, PipeTap.Count(tap.Hex, "90 69 64"));
                }
                finally
                {
                    listener.Close();
                    h.StartRelay();
                }
            }
        }
    }
}
