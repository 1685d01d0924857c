// Stand-in for the web app's relay server (http://localhost:5173) used by the native host
// (LiveArrangerNativeHost). The real relay belongs to the web app and is not part of this project.
// What it does:
//   POST /api/vst/bridge-push   (web app side) queues one item {type,payload,pluginName,channelKey},
//                               numbered 1,2,3,... -> {"ok":true,"id":N}; 400 {"ok":false} without type.
//   GET  /api/vst/bridge-pull?since=N   returns queued items with id > N as compact JSON
//                               {"items":[{"id":1,"type":"..","payload":"..","pluginName":"..","channelKey":".."}]}
//   POST /api/vst/report-scan   saves the posted scan JSON to report-scan.json next to this exe -> {"ok":true}
//   everything else (including /vst/savihost3x64.zip and /vst/savihostx64.zip) -> 404.
// Usage: RelayStandIn.exe [--port N]   (default 5173); runs until killed (Ctrl+C).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace RelayStandIn
{
    internal static class Program
    {
        private sealed class Item
        {
            public long Id;
            public string Type, Payload, PluginName, ChannelKey;
        }

        private static readonly List<Item> items = new List<Item>();
        private static readonly object itemsLock = new object();
        private static readonly object scanLock = new object();
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private static int Main(string[] args)
        {
            int port = 5173;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out int p) && p > 0 && p < 65536) { port = p; i++; }
                else { Console.Error.WriteLine("usage: RelayStandIn.exe [--port N]"); return 2; }
            }

            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("RelayStandIn listening on http://localhost:" + port + "/");

            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception ex) { Console.Error.WriteLine("accept failed: " + ex.Message); Thread.Sleep(50); continue; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            int status = 200;
            string body;
            try
            {
                string path = req.Url.AbsolutePath;
                string method = req.HttpMethod;
                // A POST with neither Content-Length nor chunked body: Mono's listener has already answered
                // 411 on its own but still hands us the request, so refuse it here too (nothing gets queued).
                if (method == "POST" && req.Headers["Content-Length"] == null && (req.Headers["Transfer-Encoding"] ?? "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) < 0)
                { status = 411; body = "{\"ok\":false,\"error\":\"length required\"}"; }
                else if (method == "POST" && path == "/api/vst/bridge-push") body = Push(req, out status);
                else if (method == "GET" && path == "/api/vst/bridge-pull") body = Pull(req);
                else if (method == "POST" && path == "/api/vst/report-scan") body = ReportScan(req);
                else { status = 404; body = "{\"ok\":false,\"error\":\"not found\"}"; }
            }
            catch (Exception ex)
            {
                status = 500;
                body = "{\"ok\":false,\"error\":\"" + Esc(ex.Message) + "\"}";
            }
            try
            {
                byte[] bytes = Utf8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.Headers["Cache-Control"] = "no-store";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch { try { ctx.Response.Abort(); } catch { } }
        }

        private static string Push(HttpListenerRequest req, out int status)
        {
            NameValueCollection query = HttpUtility.ParseQueryString(req.Url.Query, Utf8);
            NameValueCollection form = new NameValueCollection();
            if (req.HasEntityBody && (req.ContentType ?? "").StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                form = HttpUtility.ParseQueryString(ReadBody(req), Utf8);

            string type = Field(form, query, "type");
            if (type.Length == 0) { status = 400; return "{\"ok\":false}"; }

            var item = new Item { Type = type, Payload = Field(form, query, "payload"), PluginName = Field(form, query, "pluginName"), ChannelKey = Field(form, query, "channelKey") };
            lock (itemsLock)
            {
                item.Id = items.Count + 1;
                items.Add(item);
            }
            Console.WriteLine("push #" + item.Id + " type=" + item.Type + " pluginName=" + item.PluginName + " channelKey=" + item.ChannelKey + " payload=" + item.Payload.Length + " chars");
            status = 200;
            return "{\"ok\":true,\"id\":" + item.Id + "}";
        }

        private static string Pull(HttpListenerRequest req)
        {
            NameValueCollection query = HttpUtility.ParseQueryString(req.Url.Query, Utf8);
            if (!long.TryParse(query["since"], out long since)) since = 0;
            var sb = new StringBuilder("{\"items\":[");
            lock (itemsLock)
            {
                bool first = true;
                // ids are 1..Count in list order, so item with id k sits at index k-1.
                int start = (int)Math.Max(0, Math.Min(since, items.Count));
                for (int i = start; i < items.Count; i++)
                {
                    Item it = items[i];
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"id\":").Append(it.Id)
                      .Append(",\"type\":\"").Append(Esc(it.Type))
                      .Append("\",\"payload\":\"").Append(Esc(it.Payload))
                      .Append("\",\"pluginName\":\"").Append(Esc(it.PluginName))
                      .Append("\",\"channelKey\":\"").Append(Esc(it.ChannelKey))
                      .Append("\"}");
                }
            }
            return sb.Append("]}").ToString();
        }

        private static string ReportScan(HttpListenerRequest req)
        {
            string text = ReadBody(req);
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "report-scan.json");
            lock (scanLock) File.WriteAllText(file, text, Utf8);
            Console.WriteLine("report-scan: " + Utf8.GetByteCount(text) + " bytes saved to " + file);
            return "{\"ok\":true}";
        }

        private static string ReadBody(HttpListenerRequest req)
        {
            using (var reader = new StreamReader(req.InputStream, Utf8)) return reader.ReadToEnd();
        }

        // Form body value wins over the query string value; missing -> "".
        private static string Field(NameValueCollection form, NameValueCollection query, string key)
        {
            return form[key] ?? query[key] ?? "";
        }

        // Backslash before '\' and '"' only (what the native host's reader undoes).
        private static string Esc(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
