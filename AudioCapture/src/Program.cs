using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using App.Localization;

namespace AudioCapture
{
    static class Bootstrap
    {
        private const string PublicKeyBlob = "RUNTMSAAAACCbCHEyKWzCrA2tY37tSsy/cMp3GcHQDI9XQySBa1eWxD35fLVvtzjoWrZ6AynW36+cR3dZJLEklfiHjy6wRSM";
        public const string Version = "1.0.1";

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        [DllImport("shcore.dll", SetLastError = true)]
        private static extern int SetProcessDpiAwareness(int value);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        private static MainForm _mainForm = null;
        private static Process _helperProcess = null;
        private static DateTime _helperLastAttempt = DateTime.MinValue;
        private static readonly object _helperLock = new object();
        private static Dictionary<string, byte[]> _web = null;
        private static TcpListener _fileListener = null;

        public static string ReadLicenseFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    string _Internal_1 = File.ReadAllText(path, Encoding.UTF8).Trim().TrimStart('\uFEFF');
                    if (!string.IsNullOrEmpty(_Internal_1))
                        if (_Internal_1.StartsWith(StringResources.GetString130()) || _Internal_1.StartsWith(StringResources.GetString131()))
                            return _Internal_1;
                }
            }
            catch { }
            return StringResources.GetString132();
        }

        private static WaitCallback _controlWait;

        public static int ExtractIntValue(string _token, string _field, int _fallback)
        {
            try
            {
                if (string.IsNullOrEmpty(_token) || _token == StringResources.GetString132()) return _fallback;
                string _key = StringResources.GetString133() + _field + StringResources.GetString133();
                int _ki = _token.IndexOf(_key, StringComparison.Ordinal);
                if (_ki < 0) return _fallback;
                int _ci = _token.IndexOf(':', _ki + _key.Length);
                if (_ci < 0) return _fallback;
                int _i = _ci + 1;
                while (_i < _token.Length && char.IsWhiteSpace(_token[_i])) _i++;
                int _s = _i;
                while (_i < _token.Length && (char.IsDigit(_token[_i]) || _token[_i] == '-')) _i++;
                int _val;
                if (_i > _s && int.TryParse(_token.Substring(_s, _i - _s), out _val)) return _val;
            }
            catch { }
            return _fallback;
        }

        public static bool IsPortOpen(int port)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult ar = c.BeginConnect(StringResources.GetString134(), port, null, null);
                    bool ok = ar.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(250));
                    if (!ok) return false;
                    c.EndConnect(ar);
                    return true;
                }
            }
            catch { return false; }
        }

        internal static bool IsMutexHeld()
        {
            try
            {
                using (Mutex m = Mutex.OpenExisting(StringResources.GetString135())) return m != null;
            }
            catch { return false; }
        }

        internal static void StartHelperProcess()
        {
            bool _lt = false;
            try
            {
                Monitor.Enter(_helperLock, ref _lt);
                if (_helperProcess != null)
                {
                    try { _helperProcess.Refresh(); if (!_helperProcess.HasExited) return; }
                    catch { }
                }
                if (IsMutexHeld()) return;
                if ((DateTime.UtcNow - _helperLastAttempt).TotalSeconds < 2) return;
                _helperLastAttempt = DateTime.UtcNow;
                string _bd = AppDomain.CurrentDomain.BaseDirectory;
                string _exe = Path.Combine(_bd, StringResources.GetString136());
                if (!File.Exists(_exe))
                    _exe = Path.Combine(_bd, StringResources.GetString137(), StringResources.GetString138(), StringResources.GetString139(), StringResources.GetString140(), StringResources.GetString141(), StringResources.GetString136());
                if (File.Exists(_exe))
                {
                    ProcessStartInfo _psi = new ProcessStartInfo { FileName = _exe, Arguments = StringResources.GetString142(), WorkingDirectory = Path.GetDirectoryName(_exe), UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                    _helperProcess = Process.Start(_psi);
                    if (_helperProcess != null) { try { _helperProcess.PriorityClass = ProcessPriorityClass.High; } catch { } }
                }
            }
            catch { }
            finally { if (_lt) Monitor.Exit(_helperLock); }
        }

        private static void StartLicenseServer()
        {
            StartHelperProcess();
            try
            {
                if (IsPortOpen(18881)) return;
                string _bd = AppDomain.CurrentDomain.BaseDirectory;
                string _local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string _exe = Path.Combine(_bd, StringResources.GetString143());
                if (!File.Exists(_exe))
                    _exe = Path.Combine(_local, StringResources.GetString144());
                if (File.Exists(_exe))
                {
                    ProcessStartInfo _psi = new ProcessStartInfo { FileName = _exe, WorkingDirectory = Path.GetDirectoryName(_exe), UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                    Process _p = Process.Start(_psi);
                    if (_p != null) { try { _p.PriorityClass = ProcessPriorityClass.High; } catch { } }
                }
            }
            catch { }
        }

        internal static string GetOrCreateMachineId()
        {
            string _local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string _dir = Path.Combine(_local, StringResources.GetString145());
            string _file = Path.Combine(_dir, StringResources.GetString146());
            string _id = StringResources.GetString17();
            try { if (File.Exists(_file)) _id = File.ReadAllText(_file, Encoding.UTF8).Trim(); } catch { }
            if (string.IsNullOrWhiteSpace(_id) || _id.Length < 6)
            {
                try
                {
                    using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(StringResources.GetString147(), false))
                    {
                        if (rk != null)
                        {
                            object o = rk.GetValue(StringResources.GetString148());
                            if (o != null) _id = o.ToString().Trim();
                        }
                    }
                }
                catch { }
            }
            if (string.IsNullOrWhiteSpace(_id) || _id.Length < 6)
                _id = Guid.NewGuid().ToString(StringResources.GetString149());
            try
            {
                if (!Directory.Exists(_dir)) Directory.CreateDirectory(_dir);
                if (!File.Exists(_file) || File.ReadAllText(_file, Encoding.UTF8).Trim() != _id)
                    File.WriteAllText(_file, _id, new UTF8Encoding(false));
            }
            catch { }
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(StringResources.GetString147()))
                {
                    if (rk != null)
                    {
                        rk.SetValue(StringResources.GetString148(), _id, RegistryValueKind.String);
                        rk.SetValue(StringResources.GetString150(), StringResources.GetString117(), RegistryValueKind.String);
                    }
                }
            }
            catch { }
            return _id;
        }

        internal static string GetMachineIdPath()
        {
            string _local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(_local, StringResources.GetString145(), StringResources.GetString151());
        }

        internal static string EncodeValue(string s)
        {
            if (string.IsNullOrEmpty(s)) return StringResources.GetString17();
            return s.Replace(StringResources.GetString152(), StringResources.GetString153()).Replace(StringResources.GetString133(), StringResources.GetString154()).Replace(StringResources.GetString155(), StringResources.GetString17()).Replace(StringResources.GetString49(), StringResources.GetString156());
        }

        private static byte[] Base64UrlDecode(string s)
        {
            string _s1 = s.Replace('-', '+').Replace('_', '/');
            int _mod = _s1.Length % 4;
            if (_mod == 2) _s1 += StringResources.GetString157();
            else if (_mod == 3) _s1 += StringResources.GetString158();
            else if (_mod == 1) throw new FormatException(StringResources.GetString159());
            return Convert.FromBase64String(_s1);
        }

        internal static bool VerifyLicenseToken(string token, string deviceId, out string keyId, out string plan, out string note, out string err)
        {
            keyId = StringResources.GetString17(); plan = StringResources.GetString160(); note = StringResources.GetString17(); err = StringResources.GetString17();
            if (string.IsNullOrWhiteSpace(token)) { err = StringResources.GetString161(); return false; }
            string _t = token.Trim();
            if (!_t.StartsWith(StringResources.GetString162(), StringComparison.Ordinal)) { err = StringResources.GetString163(); return false; }
            try
            {
                string _tok = _t.Substring(9);
                int _di = _tok.IndexOf('.');
                if (_di <= 0 || _di >= _tok.Length - 1) { err = StringResources.GetString164(); return false; }
                string _pb = _tok.Substring(0, _di);
                string _sb = _tok.Substring(_di + 1);
                byte[] _pay = Base64UrlDecode(_pb);
                byte[] _sig = Base64UrlDecode(_sb);
                string _payload = Encoding.UTF8.GetString(_pay);
                string[] _parts = _payload.Split('|');
                if (_parts.Length < 3) { err = StringResources.GetString165(); return false; }
                string _kid = _parts[0].Trim();
                string _pl = _parts[1].Trim().ToUpperInvariant();
                string _ex = _parts[2].Trim();
                string _did = (deviceId ?? StringResources.GetString17()).Trim().ToUpperInvariant();
                byte[] _input = Encoding.UTF8.GetBytes(StringResources.GetString166() + _did + StringResources.GetString52() + _payload);
                byte[] _pub = Convert.FromBase64String(StringResources.GetString167());
                bool _ok = false;
                using (CngKey _key = CngKey.Import(_pub, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng _ecdsa = new ECDsaCng(_key))
                {
                    _ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                    _ok = _ecdsa.VerifyData(_input, _sig);
                }
                if (!_ok) { err = StringResources.GetString168(); return false; }
                if (_pl == StringResources.GetString169())
                {
                    DateTime _expDate;
                    if (DateTime.TryParseExact(_ex, StringResources.GetString170(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _expDate))
                    {
                        DateTime _now = DateTime.UtcNow;
                        if (_now.Date > _expDate.Date.AddDays(3)) { err = StringResources.GetString171(); return false; }
                    }
                    plan = StringResources.GetString172();
                }
                else plan = StringResources.GetString173();
                keyId = string.IsNullOrEmpty(_kid) ? StringResources.GetString174() : _kid;
                note = _ex;
                return true;
            }
            catch { err = StringResources.GetString175(); return false; }
        }

        internal static string BuildLicenseText(string token, string deviceId, string keyId, string plan, string expiry)
        {
            string _tk = token.Length > 24 ? token.Substring(0, 16) + StringResources.GetString176() + token.Substring(token.Length - 8) : token;
            return StringResources.GetString177() + EncodeValue(keyId) +
                   StringResources.GetString178() + EncodeValue(_tk) +
                   StringResources.GetString179() + EncodeValue(deviceId) +
                   StringResources.GetString180() + EncodeValue(expiry) +
                   StringResources.GetString181() + EncodeValue(plan) +
                   StringResources.GetString103();
        }

        internal static void SaveLicense(string token, string deviceId)
        {
            string _f = GetMachineIdPath();
            string _d = Path.GetDirectoryName(_f);
            if (!Directory.Exists(_d)) Directory.CreateDirectory(_d);
            byte[] _data = Encoding.UTF8.GetBytes(token.Trim());
            byte[] _ent = Encoding.UTF8.GetBytes(StringResources.GetString182() + (deviceId ?? StringResources.GetString17()).Trim().ToUpperInvariant());
            byte[] _enc = ProtectedData.Protect(_data, _ent, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_f, _enc);
        }

        internal static bool LoadLicense(string deviceId, out string accessUrl)
        {
            accessUrl = null;
            try
            {
                string _f = GetMachineIdPath();
                if (!File.Exists(_f)) return false;
                byte[] _enc = File.ReadAllBytes(_f);
                if (_enc == null || _enc.Length == 0) return false;
                byte[] _ent = Encoding.UTF8.GetBytes(StringResources.GetString182() + (deviceId ?? StringResources.GetString17()).Trim().ToUpperInvariant());
                byte[] _dec = ProtectedData.Unprotect(_enc, _ent, DataProtectionScope.CurrentUser);
                string _tok = Encoding.UTF8.GetString(_dec).Trim();
                string _kid, _pl, _ex, _err;
                if (VerifyLicenseToken(_tok, deviceId, out _kid, out _pl, out _ex, out _err))
                {
                    accessUrl = BuildLicenseText(_tok, deviceId, _kid, _pl, _ex);
                    return true;
                }
            }
            catch { }
            return false;
        }

        internal static void LoadEmbeddedResources()
        {
            _web = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Assembly _a = Assembly.GetExecutingAssembly();
                using (Stream _z = _a.GetManifestResourceStream(StringResources.GetString183()))
                {
                    if (_z == null) return;
                    using (ZipArchive _arc = new ZipArchive(_z, ZipArchiveMode.Read))
                    {
                        foreach (ZipArchiveEntry _e in _arc.Entries)
                        {
                            if (string.IsNullOrEmpty(_e.Name)) continue;
                            string _key = _e.FullName.Replace('\\', '/').TrimStart('/').ToLowerInvariant();
                            using (Stream _s = _e.Open()) using (MemoryStream _m = new MemoryStream()) { _s.CopyTo(_m); _web[_key] = _m.ToArray(); }
                        }
                    }
                }
            }
            catch { }
        }

        internal static byte[] GetResourceBytes(string urlPath, out string contentType)
        {
            contentType = StringResources.GetString184();
            if (_web == null || _web.Count == 0) return null;
            string _p = urlPath ?? StringResources.GetString17();
            string _k = _p.TrimStart('/').ToLowerInvariant();
            if (string.IsNullOrEmpty(_k)) _k = StringResources.GetString185();
            byte[] _d;
            if (!_web.TryGetValue(_k, out _d))
            {
                if (!Path.HasExtension(_k)) { _k = StringResources.GetString185(); _web.TryGetValue(_k, out _d); }
            }
            if (_d != null) contentType = MimeFor(Path.GetExtension(_k));
            return _d;
        }

        internal static string ComputeMachineFingerprint()
        {
            try
            {
                string _mg = StringResources.GetString17();
                try { object o = Microsoft.Win32.Registry.GetValue(StringResources.GetString186(), StringResources.GetString187(), StringResources.GetString17()); if (o != null) _mg = o.ToString(); } catch { }
                string _raw = (_mg ?? StringResources.GetString17()) + StringResources.GetString52() + Environment.MachineName + StringResources.GetString52() + Environment.ProcessorCount.ToString() + StringResources.GetString188();
                uint _h1 = 2166136261u, _h2 = 1511508449u;
                for (int i = 0; i < _raw.Length; i++)
                {
                    char _c = _raw[i];
                    _h1 = (_h1 ^ (uint)_c) * 16777619u;
                    _h2 = (_h2 ^ (uint)(_c * (i + 1))) * 16777619u;
                }
                uint _h1b = (_h1 & 0xFFFF), _h1d = ((_h1 >> 16) & 0xFFFF);
                uint _h2b = (_h2 & 0xFFFF), _h2d = ((_h2 >> 16) & 0xFFFF);
                string _n1 = _h1b.ToString(StringResources.GetString189());
                string _n2 = _h1d.ToString(StringResources.GetString189());
                string _n3 = _h2b.ToString(StringResources.GetString189());
                string _n4 = _h2d.ToString(StringResources.GetString189());
                return StringResources.GetString190() + _n1 + StringResources.GetString191() + _n2 + StringResources.GetString191() + _n3 + StringResources.GetString191() + _n4;
            }
            catch { return StringResources.GetString192(); }
        }

        private static string MimeFor(string ext)
        {
            string _e = (ext ?? StringResources.GetString17()).ToLowerInvariant();
            if (_e == StringResources.GetString193() || _e == StringResources.GetString194()) return StringResources.GetString211();
            if (_e == StringResources.GetString195() || _e == StringResources.GetString196()) return StringResources.GetString212();
            if (_e == StringResources.GetString197()) return StringResources.GetString213();
            if (_e == StringResources.GetString198()) return StringResources.GetString214();
            if (_e == StringResources.GetString199() || _e == StringResources.GetString200()) return StringResources.GetString215();
            if (_e == StringResources.GetString201()) return StringResources.GetString216();
            if (_e == StringResources.GetString202()) return StringResources.GetString217();
            if (_e == StringResources.GetString203()) return StringResources.GetString218();
            if (_e == StringResources.GetString204()) return StringResources.GetString219();
            if (_e == StringResources.GetString205()) return StringResources.GetString220();
            if (_e == StringResources.GetString206()) return StringResources.GetString221();
            if (_e == StringResources.GetString207()) return StringResources.GetString222();
            if (_e == StringResources.GetString208()) return StringResources.GetString223();
            if (_e == StringResources.GetString209()) return StringResources.GetString224();
            if (_e == StringResources.GetString210()) return StringResources.GetString225();
            return StringResources.GetString184();
        }

        private static void WriteHttpResponse(Stream stream, string statusLine, string contentType, byte[] body)
        {
            string _h = StringResources.GetString226() + statusLine + StringResources.GetString227() + contentType + StringResources.GetString228() + body.Length + StringResources.GetString229();
            byte[] _hb = Encoding.UTF8.GetBytes(_h);
            stream.Write(_hb, 0, _hb.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private static void HandleHttpClient(TcpClient client, string exeDir)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    MemoryStream hb = new MemoryStream();
                    int ch;
                    int _st = 0;
                    while ((ch = stream.ReadByte()) != -1)
                    {
                        hb.WriteByte((byte)ch);
                        if (_st == 0 && ch == 13) _st = 1;
                        else if (_st == 1 && ch == 10) _st = 2;
                        else if (_st == 2 && ch == 13) _st = 3;
                        else if (_st == 3 && ch == 10) break;
                        else _st = (ch == 13) ? 1 : 0;
                        if (hb.Length > 8192) break;
                    }

                    string req = Encoding.UTF8.GetString(hb.ToArray());
                    string[] lines = req.Split(new string[] { StringResources.GetString230() }, StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Length == 0) return;
                    string first = lines[0];
                    string[] parts = first.Split(' ');
                    if (parts.Length < 2) return;
                    string path = parts[1];
                    int q = path.IndexOf('?');
                    string p = q >= 0 ? path.Substring(0, q) : path;
                    p = Uri.UnescapeDataString(p);
                    if (p == StringResources.GetString231())
                    {
                        byte[] pingBody = Encoding.UTF8.GetBytes(StringResources.GetString232());
                        WriteHttpResponse(stream, StringResources.GetString233(), StringResources.GetString212(), pingBody);
                        return;
                    }

                    string rel = p.TrimStart('/').Replace('/', '\\');
                    if (string.IsNullOrEmpty(rel)) rel = StringResources.GetString185();
                    string filePath = Path.Combine(exeDir, rel);
                    string rootFull = Path.GetFullPath(exeDir).TrimEnd('\\') + "\\";
                    if (!Path.GetFullPath(filePath).StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                        filePath = Path.Combine(exeDir, StringResources.GetString185());
                    if (!File.Exists(filePath))
                        filePath = Path.Combine(exeDir, StringResources.GetString185());
                    if (File.Exists(filePath))
                    {
                        string mime = MimeFor(Path.GetExtension(filePath));
                        byte[] fileBody = File.ReadAllBytes(filePath);
                        WriteHttpResponse(stream, StringResources.GetString233(), mime, fileBody);
                    }
                    else
                    {
                        byte[] notFound = Encoding.UTF8.GetBytes(StringResources.GetString234());
                        WriteHttpResponse(stream, StringResources.GetString234(), StringResources.GetString235(), notFound);
                    }
                }
            }
            catch { }
        }

        private static void StartFileServer(string rootFolder)
        {
            RequestHandler handler = new RequestHandler();
            handler.rootFolder = rootFolder;
            if (IsPortOpen(3000)) return;
            try
            {
                _fileListener = new TcpListener(IPAddress.Loopback, 3000);
                _fileListener.Start();
                ThreadPool.QueueUserWorkItem(handler.AcceptLoop);
            }
            catch { }
        }

        public static void StopHelperProcesses()
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult ar = c.BeginConnect(StringResources.GetString134(), 18881, null, null);
                    if (ar.AsyncWaitHandle.WaitOne(120, false))
                    {
                        c.EndConnect(ar);
                        byte[] cmd = Encoding.ASCII.GetBytes(StringResources.GetString236());
                        c.GetStream().Write(cmd, 0, cmd.Length);
                        c.GetStream().Flush();
                    }
                }
            }
            catch { }

            string[] names = new string[]
            {
                StringResources.GetString237(),
                StringResources.GetString138(),
                StringResources.GetString238(),
                StringResources.GetString239(),
                StringResources.GetString240(),
                StringResources.GetString241(),
                StringResources.GetString242()
            };
            foreach (string name in names)
            {
                try
                {
                    foreach (Process proc in Process.GetProcessesByName(name))
                    {
                        try { proc.CloseMainWindow(); } catch { }
                    }
                }
                catch { }
            }
            Thread.Sleep(120);
            foreach (string name in names)
            {
                try
                {
                    foreach (Process proc in Process.GetProcessesByName(name))
                    {
                        try { if (!proc.HasExited) proc.Kill(); } catch { }
                    }
                }
                catch { }
            }
        }

        public static string FindHelperExecutable()
        {
            try
            {
                string _bd = AppDomain.CurrentDomain.BaseDirectory;
                string _p1 = Path.Combine(_bd, StringResources.GetString243());
                if (File.Exists(_p1)) return _p1;
                string _p2 = Path.Combine(_bd, StringResources.GetString244());
                if (File.Exists(_p2)) return _p2;
                string _local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string _p3 = Path.Combine(_local, StringResources.GetString245());
                if (File.Exists(_p3)) return _p3;
                string _dir = Path.Combine(_local, StringResources.GetString246());
                if (Directory.Exists(_dir))
                {
                    string[] _found = Directory.GetFiles(_dir, StringResources.GetString243(), SearchOption.AllDirectories);
                    if (_found != null && _found.Length > 0) return _found[0];
                }
            }
            catch { }
            try
            {
                string _env = Environment.GetEnvironmentVariable(StringResources.GetString247()) ?? StringResources.GetString17();
                foreach (string _part in _env.Split(';'))
                {
                    string _d = _part.Trim();
                    if (string.IsNullOrEmpty(_d)) continue;
                    string _c = Path.Combine(_d, StringResources.GetString243());
                    if (File.Exists(_c)) return _c;
                }
            }
            catch { }
            return StringResources.GetString243();
        }

        private static string GetQueryParam(string text, string name)
        {
            int _i = text.IndexOf(name + StringResources.GetString158(), StringComparison.OrdinalIgnoreCase);
            if (_i < 0) return StringResources.GetString17();
            string _v = text.Substring(_i + name.Length + 1);
            int _sp = _v.IndexOf(' ');
            if (_sp > 0) _v = _v.Substring(0, _sp);
            int _amp = _v.IndexOf('&');
            if (_amp > 0) _v = _v.Substring(0, _amp);
            return Uri.UnescapeDataString(_v).Trim();
        }

        private static void StartControlListener()
        {
            if (_controlWait == null)
                _controlWait = new WaitCallback(RunControlServer);
            ThreadPool.QueueUserWorkItem(_controlWait);
        }

        [STAThread]
        static void Main()
        {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
            try { SetProcessDPIAware(); } catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High; } catch { }

            string exeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

            StartLicenseServer();
            StartControlListener();
            StartFileServer(exeDir);
            LoadEmbeddedResources();

            string _iconPath = Path.Combine(exeDir, StringResources.GetString248());
            if (!File.Exists(_iconPath))
                _iconPath = Path.Combine(exeDir, StringResources.GetString249());

            string _localRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringResources.GetString250());
            Directory.CreateDirectory(_localRoot);

            _mainForm = new MainForm(_iconPath, _localRoot);
            Application.Run(_mainForm);
            StopHelperProcesses();
            Environment.Exit(0);
        }

        private static void RunControlServer(object _o)
        {
            try
            {
                TcpListener ln = new TcpListener(IPAddress.Loopback, 18882);
                ln.Start();
                while (true)
                {
                    using (TcpClient cl = ln.AcceptTcpClient())
                    using (NetworkStream ns = cl.GetStream())
                    {
                        MemoryStream hb = new MemoryStream();
                        int ch;
                        int _rhs = 0;
                        while ((ch = ns.ReadByte()) != -1)
                        {
                            hb.WriteByte((byte)ch);
                            if (_rhs == 0 && ch == 13) _rhs = 1;
                            else if (_rhs == 1 && ch == 10) _rhs = 2;
                            else if (_rhs == 2 && ch == 13) _rhs = 3;
                            else if (_rhs == 3 && ch == 10) break;
                            else _rhs = (ch == 13) ? 1 : 0;
                            if (hb.Length > 16384) break;
                        }

                        string req = Encoding.UTF8.GetString(hb.ToArray());
                        string[] lines = req.Split(new string[] { StringResources.GetString230() }, StringSplitOptions.RemoveEmptyEntries);
                        string first = lines.Length > 0 ? lines[0] : StringResources.GetString17();

                        if (first.StartsWith(StringResources.GetString251(), StringComparison.OrdinalIgnoreCase))
                        {
                            string pongBody = StringResources.GetString252();
                            byte[] pongBytes = Encoding.UTF8.GetBytes(pongBody);
                            ns.Write(pongBytes, 0, pongBytes.Length);
                            ns.Flush();
                            continue;
                        }

                        int clen = 0;
                        foreach (string line in lines)
                        {
                            if (line.StartsWith(StringResources.GetString253(), StringComparison.OrdinalIgnoreCase))
                                int.TryParse(line.Substring(StringResources.GetString253().Length).Trim(), out clen);
                        }
                        byte[] postBody = new byte[0];
                        if (clen > 0 && clen <= 500 * 1024 * 1024)
                        {
                            using (MemoryStream _pms = new MemoryStream())
                            {
                                byte[] _pbuf = new byte[81920];
                                int read = 0;
                                while (read < clen)
                                {
                                    int n = ns.Read(_pbuf, 0, Math.Min(_pbuf.Length, clen - read));
                                    if (n <= 0) break;
                                    _pms.Write(_pbuf, 0, n);
                                    read += n;
                                }
                                postBody = _pms.ToArray();
                            }
                        }

                        string respJson = StringResources.GetString254();

                        if (first.IndexOf(StringResources.GetString255(), StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            bool started = _mainForm != null && _mainForm.Session.StartCapture();
                            respJson = StringResources.GetString256() + (started ? StringResources.GetString258() : StringResources.GetString257()) + StringResources.GetString259();
                        }
                        else if (first.IndexOf(StringResources.GetString260(), StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            string _format = GetQueryParam(first, StringResources.GetString261());
                            string _name = GetQueryParam(first, StringResources.GetString262());
                            byte[] _recording = _mainForm != null ? _mainForm.Session.StopCapture() : null;
                            if (_recording != null && _recording.Length > 44 && _mainForm != null)
                            {
                                string _savedPath = _mainForm.SaveFile(_recording, _name, _format);
                                string _pathText = (_savedPath ?? StringResources.GetString17()).Replace(StringResources.GetString152(), StringResources.GetString153()).Replace(StringResources.GetString133(), StringResources.GetString154());
                                respJson = StringResources.GetString263() + _pathText + StringResources.GetString103();
                            }
                            else
                            {
                                respJson = StringResources.GetString264();
                            }
                        }
                        else if (first.IndexOf(StringResources.GetString265(), StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            string _format = GetQueryParam(first, StringResources.GetString261());
                            string _name = GetQueryParam(first, StringResources.GetString262());
                            if (_mainForm != null && postBody != null && postBody.Length > 44)
                            {
                                string _savedPath = _mainForm.SaveFile(postBody, _name, _format);
                                if (_savedPath == StringResources.GetString40())
                                    respJson = StringResources.GetString266();
                                else if (_savedPath == StringResources.GetString46() || string.IsNullOrEmpty(_savedPath))
                                    respJson = StringResources.GetString264();
                                else
                                {
                                    string _pathText = _savedPath.Replace(StringResources.GetString152(), StringResources.GetString153()).Replace(StringResources.GetString133(), StringResources.GetString154());
                                    respJson = StringResources.GetString263() + _pathText + StringResources.GetString103();
                                }
                            }
                            else
                            {
                                respJson = StringResources.GetString264();
                            }
                        }
                        else
                        {
                            string _nc = GetQueryParam(first, StringResources.GetString267());
                            string _tc = _nc.TrimStart('#');
                            if (_tc.Length == 6 && _mainForm != null)
                                _mainForm.SetBackgroundHex(_tc);

                            string _ss = GetQueryParam(first, StringResources.GetString268());
                            int _se;
                            if (!string.IsNullOrEmpty(_ss) && int.TryParse(_ss, NumberStyles.Integer, CultureInfo.InvariantCulture, out _se) && _mainForm != null)
                                _mainForm.SetZoomPercent(_se);

                            string _mv = GetQueryParam(first, StringResources.GetString269());
                            if (!string.IsNullOrEmpty(_mv) && _mainForm != null)
                                _mainForm.HandleCommand(_mv);
                        }

                        {
                            byte[] outBody = Encoding.UTF8.GetBytes(respJson);
                            string _jh = StringResources.GetString270() + outBody.Length + StringResources.GetString271();
                            byte[] _jb = Encoding.UTF8.GetBytes(_jh);
                            ns.Write(_jb, 0, _jb.Length);
                            ns.Write(outBody, 0, outBody.Length);
                            ns.Flush();
                        }
                    }
                }
            }
            catch { }
        }

        private sealed class RequestHandler
        {
            public string rootFolder;

            public void AcceptLoop(object state)
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _fileListener.AcceptTcpClient();
                        ThreadPool.QueueUserWorkItem(HandleClient, client);
                    }
                }
                catch { }
            }

            public void HandleClient(object state)
            {
                HandleHttpClient((TcpClient)state, rootFolder);
            }
        }
    }
}
