using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace LiveArrangerNativeHost.Tests
{
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }

    /// <summary>
    /// Runs the real native host as Main does, once for all tests, in an emptied test HOME
    /// (test.runsettings). Before Main: the plugin host stand-in goes into appDir (so the host
    /// starts its style sampler), dummy savihost exes go into appDir (so the host does not try
    /// to download them from outside) and RelayStandIn serves localhost:5173 (so the host's scan
    /// reports stop there and never reach the other helper's port 3000).
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        public readonly string Home, AppDir, StandInExe, RelayExe;
        public MainHostForm Form { get; private set; }
        public bool VisibleAtStart { get; private set; }
        public Process Relay;
        public string RelayProblem;

        public HostFixture()
        {
            Home = (Environment.GetEnvironmentVariable("HOME") ?? "").TrimEnd('/');
            if (!Home.EndsWith("/LiveArrangerNativeHostTests-home"))
                throw new InvalidOperationException("HOME is not the isolated test home of test.runsettings: " + Home);
            AppDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiveArrangerStudio");
            if (!AppDir.StartsWith(Home + "/")) throw new InvalidOperationException("appDir outside the test home: " + AppDir);
            string bin = Path.GetDirectoryName(typeof(HostFixture).Assembly.Location);
            StandInExe = Path.Combine(bin, "standins", "LiveArrangerVstHost.exe");
            RelayExe = Path.Combine(bin, "standins", "RelayStandIn.exe");
            if (File.Exists(Path.Combine(bin, "LiveArrangerVstHost.exe")))
                throw new InvalidOperationException("the test bin must not hold LiveArrangerVstHost.exe");
            if (PortOpen(18881)) throw new InvalidOperationException("127.0.0.1:18881 is already served by another host");

            KillOwnPluginHosts();
            if (Directory.Exists(Home)) Directory.Delete(Home, true);
            Directory.CreateDirectory(AppDir);
            File.WriteAllBytes(Path.Combine(AppDir, "savihost3x64.exe"), new byte[0]);
            File.WriteAllBytes(Path.Combine(AppDir, "savihostx64.exe"), new byte[0]);
            EnsureStandIn();
            StartRelay();
            try
            {
                var main = new Thread(() => MainHostForm.Main()) { IsBackground = true, Name = "host UI" };
                main.SetApartmentState(ApartmentState.STA);
                main.Start();
                if (!WaitUntil(() => TryGet("/host-audio-midi-state") != null, 90000))
                    throw new InvalidOperationException("the host did not answer on 127.0.0.1:18881");
                WaitUntil(() => (Form = FindForm()) != null, 10000);
                if (Form == null) throw new InvalidOperationException("MainHostForm not found");
                VisibleAtStart = OnUi(() => Form.Visible);
            }
            catch { Dispose(); throw; } // xunit does not dispose a fixture whose constructor threw
        }

        static MainHostForm FindForm()
        {
            try { foreach (Form f in Application.OpenForms) if (f is MainHostForm m) return m; } catch { }
            return WinMmMidiGrabber.OnRightHandHardwareMidiNote?.Target as MainHostForm;
        }

        public void Dispose()
        {
            StopRelay();
            KillOwnPluginHosts();
        }

        // ── processes ──

        public void StartRelay()
        {
            if (PortOpen(5173)) { RelayProblem = "localhost:5173 was already served by someone else"; return; }
            Relay = Process.Start(new ProcessStartInfo(RelayExe, "--port 5173") { UseShellExecute = false, RedirectStandardOutput = true });
            Relay.OutputDataReceived += (s, e) => { };
            Relay.BeginOutputReadLine();
            if (!WaitUntil(() => PortOpen(5173), 20000)) RelayProblem = "RelayStandIn did not listen on 5173";
        }

        public void EnsureRelay()
        {
            Assert.True(RelayProblem == null, RelayProblem);
            if (Relay == null || Relay.HasExited) StartRelay();
        }

        public void StopRelay()
        {
            if (Relay == null) return;
            try { if (!Relay.HasExited) { Relay.Kill(); Relay.WaitForExit(5000); } } catch { }
            Relay = null;
        }

        /// <summary>
        /// Stand-ins started from this test home (by this run or a crashed one). Found through
        /// /proc: under Mono they are named "mono-sgen", so GetProcessesByName does not see them.
        /// </summary>
        public List<Process> OwnPluginHosts(string argFragment = null)
        {
            var list = new List<Process>();
            foreach (string d in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(d), out int pid)) continue;
                string cmd = CmdLine(pid);
                if (!cmd.Contains(Path.Combine(AppDir, "LiveArrangerVstHost.exe")) || (argFragment != null && !cmd.Contains(argFragment))) continue;
                try { list.Add(Process.GetProcessById(pid)); } catch { }
            }
            return list;
        }

        void KillOwnPluginHosts()
        {
            foreach (Process p in OwnPluginHosts()) { try { p.Kill(); p.WaitForExit(2000); } catch { } }
        }

        public static string CmdLine(int pid)
        {
            try { return File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' '); } catch { return ""; }
        }

        public void EnsureStandIn()
        {
            string target = Path.Combine(AppDir, "LiveArrangerVstHost.exe");
            if (!File.Exists(target)) File.Copy(StandInExe, target);
        }

        public void RemoveStandIn() { File.Delete(Path.Combine(AppDir, "LiveArrangerVstHost.exe")); }

        /// <summary>The sampler is started at the host's start; restarts it the host's way if it died.</summary>
        public void EnsureSampler()
        {
            EnsureStandIn();
            WinVstMidiInjector.EnsureStyleSamplerRunning();
            Process s = WinVstMidiInjector.styleSamplerProcess;
            Assert.True(s != null && !s.HasExited, "style sampler is not running");
        }

        // ── HTTP to 127.0.0.1:18881 ──

        public static bool PortOpen(int port)
        {
            try { using (var c = new TcpClient()) { return c.ConnectAsync("127.0.0.1", port).Wait(1000) && c.Connected; } } catch { return false; }
        }

        public string Get(string pathAndQuery, int timeoutMs = 30000) { return Send("GET", pathAndQuery, null, timeoutMs); }

        public string Post(string pathAndQuery, string body, int timeoutMs = 30000) { return Send("POST", pathAndQuery, body, timeoutMs); }

        public Dictionary<string, object> GetJson(string pathAndQuery) { return Json(Get(pathAndQuery)); }

        string TryGet(string pathAndQuery) { try { return Send("GET", pathAndQuery, null, 3000); } catch { return null; } }

        static string Send(string method, string pathAndQuery, string body, int timeoutMs)
        {
            string resp = Exchange(method, pathAndQuery, body, "", timeoutMs);
            Assert.StartsWith("HTTP/1.1 200", resp);
            int sep = resp.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            return sep < 0 ? "" : resp.Substring(sep + 4);
        }

        /// <summary>The whole response (head and body); 'headers' are extra lines, each ending in CRLF.</summary>
        public static string Exchange(string method, string pathAndQuery, string body, string headers, int timeoutMs = 30000)
        {
            using (var c = new TcpClient { ReceiveTimeout = timeoutMs, SendTimeout = timeoutMs })
            {
                if (!c.ConnectAsync("127.0.0.1", 18881).Wait(timeoutMs)) throw new TimeoutException("connect");
                byte[] b = Encoding.UTF8.GetBytes(body ?? "");
                string head = method + " " + pathAndQuery + " HTTP/1.1\r\nHost: 127.0.0.1:18881\r\nConnection: close\r\n" + headers +
                              (body != null ? "Content-Type: text/plain\r\nContent-Length: " + b.Length + "\r\n" : "") + "\r\n";
                byte[] req = Encoding.ASCII.GetBytes(head).Concat(b).ToArray();
                NetworkStream ns = c.GetStream();
                ns.Write(req, 0, req.Length);
                var ms = new MemoryStream();
                ns.CopyTo(ms);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static Dictionary<string, object> Json(string s) { return (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(s); }

        public static Dictionary<string, object> Obj(object o) { return (Dictionary<string, object>)o; }

        public static string Q(string s) { return Uri.EscapeDataString(s); }

        // ── UI thread and private members ──

        public T OnUi<T>(Func<T> f) { return (T)Form.Invoke(f); }

        public void OnUi(Action a) { Form.Invoke(a); }

        public T Field<T>(string name)
        {
            FieldInfo f = typeof(MainHostForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return OnUi(() => (T)f.GetValue(Form));
        }

        public Process ChannelProcess(string ch)
        {
            var d = Field<Dictionary<string, Process>>("channelProcesses");
            return OnUi(() => d.TryGetValue(ch, out Process p) && p != null && !p.HasExited ? p : null);
        }

        // ── polling and files ──

        public static bool WaitUntil(Func<bool> cond, int timeoutMs = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                try { if (cond()) return true; } catch { }
                if (sw.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(50);
            }
        }

        public static byte[] ReadShared(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                var ms = new MemoryStream();
                fs.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public string LogPath(string role) { return Path.Combine(AppDir, "LiveArrangerVstHost_" + role + ".log"); }

        public List<string> Log(string role)
        {
            string p = LogPath(role);
            if (!File.Exists(p)) return new List<string>();
            return Encoding.UTF8.GetString(ReadShared(p)).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToList();
        }

        /// <summary>Lines the role's log got after 'mark' (a line count taken before).</summary>
        public List<string> LogSince(string role, int mark) { return Log(role).Skip(mark).ToList(); }

        public bool WaitForLog(string role, int mark, string line, int timeoutMs = 5000)
        {
            return WaitUntil(() => LogSince(role, mark).Contains(line), timeoutMs);
        }

        /// <summary>A folder of plugin bundles (folders; names ending in "|file" become files).</summary>
        public string PluginFolder(string name, params string[] bundles)
        {
            string dir = Path.Combine(Home, "plugins-" + name);
            foreach (string b in bundles)
            {
                string p = Path.Combine(dir, b.Replace("|file", ""));
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                if (b.EndsWith("|file")) File.WriteAllText(p, "x");
                else Directory.CreateDirectory(Path.Combine(p, "Contents"));
            }
            return dir;
        }

        public List<Dictionary<string, object>> ScanList()
        {
            return ((object[])GetJson("/scan")["plugins"]).Select(Obj).ToList();
        }

        /// <summary>Instrument folder listed by the host, scanned through the stand-in.</summary>
        public string Instruments()
        {
            EnsureStandIn();
            string dir = PluginFolder("instruments", "Nova Lead.vst3", "Warm Piano.vst3", "Glass Bells.vst3");
            Get("/apply-host-settings?addVstDir=" + Q(dir));
            Assert.Contains(ScanList(), p => (string)p["name"] == "Glass Bells");
            return dir;
        }

        /// <summary>
        /// Opens a plugin on a channel through /open and waits until the host reaches its pipe:
        /// a note-off for note 127 (above any split) sent through /midi shows up in its log.
        /// </summary>
        public Process Open(string ch, string plugin, string name = null, string more = "")
        {
            EnsureStandIn();
            string path = Path.Combine(Instruments(), plugin + ".vst3");
            Get("/open?file=" + Q(path) + "&name=" + Q(name ?? plugin) + "&ch=" + ch + more);
            Process p = null;
            Assert.True(WaitUntil(() => (p = ChannelProcess(ch)) != null && CmdLine(p.Id).Contains(path), 10000), "no plugin host for " + ch);
            WaitReachable(ch);
            return p;
        }

        public void WaitReachable(string ch)
        {
            int mark = Log(ch).Count;
            Assert.True(WaitUntil(() => { Get("/midi?notes=127:0:0:" + ch); return LogSince(ch, mark).Any(l => l.EndsWith(" 7F 00")); }, 15000),
                "the host does not reach the pipe of " + ch);
        }

        /// <summary>Waits until the host's mixer re-sends after a launch (about 0.9 s) are over.</summary>
        public static void Settle(Process p)
        {
            WaitUntil(() => (DateTime.Now - p.StartTime).TotalMilliseconds > 1500, 3000);
        }

        public Process EnsureChannel(string ch, string plugin)
        {
            Process p = ChannelProcess(ch);
            if (p != null) { WaitReachable(ch); return p; }
            return Open(ch, plugin);
        }

        public void Close(string ch)
        {
            Process p = ChannelProcess(ch);
            Get("/close?ch=" + ch);
            if (p != null) Assert.True(WaitUntil(() => p.HasExited, 5000), ch + " still running");
        }
    }

    /// <summary>
    /// A test pipe server standing where a channel's plugin host would be: collects the raw bytes
    /// the native host writes to LiveArrangerVstHost_&lt;CH&gt;.
    /// </summary>
    public sealed class PipeTap : IDisposable
    {
        readonly string channel, name;
        readonly List<byte> bytes = new List<byte>();
        readonly ManualResetEventSlim listening = new ManualResetEventSlim();
        volatile bool stopped;

        public PipeTap(string channel)
        {
            this.channel = channel;
            name = "LiveArrangerVstHost_" + channel;
            WinVstMidiInjector.ResetChannelMidiPipe(channel); // no cached connection to an older server
            new Thread(Run) { IsBackground = true }.Start();
            Assert.True(listening.Wait(5000), "pipe server did not start");
        }

        void Run()
        {
            var buf = new byte[4096];
            while (!stopped)
            {
                NamedPipeServerStream s;
                try { s = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None); }
                catch { Thread.Sleep(50); continue; }
                listening.Set();
                try
                {
                    s.WaitForConnection();
                    int n;
                    while (!stopped && (n = s.Read(buf, 0, buf.Length)) > 0) lock (bytes) bytes.AddRange(buf.Take(n));
                }
                catch { }
                finally { s.Dispose(); }
            }
        }

        /// <summary>What arrived, as uppercase hex bytes separated by spaces.</summary>
        public string Hex { get { lock (bytes) return string.Join(" ", bytes.Select(b => b.ToString("X2"))); } }

        public bool WaitFor(string hex, int timeoutMs = 5000) { return HostFixture.WaitUntil(() => Hex.Contains(hex), timeoutMs); }

        public static int Count(string hay, string needle)
        {
            int n = 0;
            for (int i = hay.IndexOf(needle, StringComparison.Ordinal); i >= 0; i = hay.IndexOf(needle, i + 1, StringComparison.Ordinal)) n++;
            return n;
        }

        public void Dispose()
        {
            stopped = true;
            WinVstMidiInjector.ResetChannelMidiPipe(channel); // ends the host's connection: Read returns 0
            try { using (var c = new NamedPipeClientStream(".", name, PipeDirection.Out)) c.Connect(300); } catch { } // wakes a waiting server
        }
    }
}
