using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AudioCapture;
using Xunit;
using R = App.Localization.StringResources;

namespace LiveArrangerStudio.Tests
{
    [CollectionDefinition("Studio")]
    public sealed class StudioCollection : ICollectionFixture<StudioFixture> { }

    /// <summary>Runs Bootstrap.Main in-process on a background STA thread, as the program starts itself.</summary>
    public sealed class StudioFixture : IDisposable
    {
        public const string Home = "/tmp/LiveArrangerStudioTests-home";
        public const int Timeout = 20000;
        public MainForm Form { get; private set; }
        public Form StartupBox { get; private set; }
        public bool SplashShownAtStart { get; private set; }
        private readonly Thread ui;

        public StudioFixture()
        {
            // The runsettings give the testhost HOME=Home; refuse to run against a real profile.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!local.StartsWith(Home + "/", StringComparison.Ordinal))
                throw new InvalidOperationException("not an isolated home: " + local);
            if (Directory.Exists(Home)) Directory.Delete(Home, true);
            Directory.CreateDirectory(Home);

            MethodInfo main = typeof(Bootstrap).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // Main's own STA thread; it only ends through Dispose.
            ui = new Thread(() =>
            {
                try { main.Invoke(null, null); }
                catch (TargetInvocationException e) when (e.InnerException is StudioStopped) { }
            }) { IsBackground = true, Name = "studio-ui" };
            ui.SetApartmentState(ApartmentState.STA);
            Application.ThreadExit += (o, e) => { if (Thread.CurrentThread == ui) throw new StudioStopped(); };
            ui.Start();

            FieldInfo formField = typeof(Bootstrap).GetField("_mainForm", BindingFlags.NonPublic | BindingFlags.Static);
            Until(() => (Form = (MainForm)formField.GetValue(null)) != null && Form.IsHandleCreated, "MainForm handle");
            SplashShownAtStart = OnUi(() => SplashPanel() is Control c && c.Visible && Form.Controls.Contains(c));
            // 18882 is probed with a ping, not a bare connect: a client that hangs up before the reply
            // makes RunControlServer's write throw, which ends its accept loop for good.
            Until(() => Pong() && PortOpen(3000), "listeners on 18882 and 3000");
            Until(() => (StartupBox = OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form))) != null, "startup message box");
        }

        /// <summary>
        /// The main form is never closed, and Application.Run must never return normally: Main would go on to
        /// StopHelperProcesses and Environment.Exit. Under Mono the main loop quits when the startup box is
        /// answered after the splash timer has removed the splash, and an abort (as in xunit's AppDomain
        /// unload) also makes the loops return; so the ThreadExit handler set in the constructor throws out
        /// of Application.Run instead, and if the loop keeps running a timer tick throws out of it. Either
        /// way Main ends by exception.
        /// </summary>
        public void Dispose()
        {
            if (Form == null || !ui.IsAlive) return;
            foreach (Form f in OtherForms()) Close(f);
            if (StartupBox != null) Close(StartupBox);
            if (!ui.Join(1000))
                Form.BeginInvoke(new Action(() =>
                {
                    System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 10 };
                    t.Tick += (o, e) => throw new StudioStopped();
                    t.Start();
                }));
            ui.Join(Timeout);
            ((TcpListener)typeof(Bootstrap).GetField("_fileListener", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))?.Stop();
        }

        private sealed class StudioStopped : Exception { }

        public Control SplashPanel() =>
            (Control)typeof(MainForm).GetField("splashPanel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        /// <summary>Runs f on the studio's UI thread (which may be inside a modal loop), bounded.</summary>
        public T OnUi<T>(Func<T> f)
        {
            IAsyncResult ar = Form.BeginInvoke(f);
            if (!ar.AsyncWaitHandle.WaitOne(Timeout)) throw new TimeoutException("UI thread did not answer");
            return (T)Form.EndInvoke(ar);
        }

        /// <summary>Forms open besides the main window and the startup message box (Mono's MessageBox is a Form).</summary>
        public Form[] OtherForms() =>
            OnUi(() => Application.OpenForms.Cast<Form>().Where(f => f != Form && f != StartupBox && f.Visible).ToArray());

        public static string BoxText(Form box) =>
            (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box);

        /// <summary>Answers a modal box as its OK button does (setting DialogResult ends Mono's modal loop).</summary>
        public void Close(Form box) => OnUi(() => { box.DialogResult = DialogResult.OK; return true; });

        public static void Until(Func<bool> cond, string what, int ms = Timeout)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!cond())
            {
                if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("waited for " + what);
                Thread.Sleep(50);
            }
        }

        public static bool PortOpen(int port)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                    return c.ConnectAsync("127.0.0.1", port).Wait(1000) && c.Connected;
            }
            catch { return false; }
        }

        private static bool Pong()
        {
            try { return Send(18882, R.GetString251() + "\r\n\r\n") == R.GetString252(); }
            catch { return false; }
        }

        /// <summary>Sends raw bytes and reads until the server closes (the replies are not valid HTTP).</summary>
        public static string Send(int port, string head, byte[] body = null)
        {
            using (TcpClient c = new TcpClient())
            {
                if (!c.ConnectAsync("127.0.0.1", port).Wait(Timeout)) throw new TimeoutException("connect " + port);
                c.ReceiveTimeout = c.SendTimeout = Timeout;
                NetworkStream s = c.GetStream();
                byte[] h = Encoding.UTF8.GetBytes(head);
                s.Write(h, 0, h.Length);
                if (body != null) s.Write(body, 0, body.Length);
                MemoryStream ms = new MemoryStream();
                byte[] buf = new byte[8192];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>A control request: lines are split on GetString230; the head ends at a blank CRLF line.</summary>
        public static string ControlHead(string firstLine, params string[] headers) =>
            string.Concat(new[] { firstLine }.Concat(headers).Select(l => l + R.GetString230())) + "\r\n\r\n";

        /// <summary>The control listener's reply: GetString270 + body length + GetString271 + body.</summary>
        public static string ControlReply(string body) =>
            R.GetString270() + Encoding.UTF8.GetByteCount(body) + R.GetString271() + body;

        /// <summary>A canonical 44-byte-header PCM WAV (16-bit stereo 48 kHz) with the given data length.</summary>
        public static byte[] Wav(int dataLength)
        {
            MemoryStream ms = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataLength); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(48000); w.Write(192000); w.Write((short)4); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataLength);
                for (int i = 0; i < dataLength; i++) w.Write((byte)(i * 7));
            }
            return ms.ToArray();
        }
    }
}
