// Stand-in for LiveArrangerVstHost.exe, the plugin host program that the native host
// (LiveArrangerNativeHost) starts. It plays no real plugin. It serves the named pipe of its
// role, logs each MIDI message / command it receives as one line to
// LiveArrangerVstHost_<CH or sampler>.log in appDir, keeps its split hook file
// (vst_split_hook_<pid>.bin), sums a sine for each held note into vst_pcm_<CH>.bin, answers the
// "save state" SysEx F0 7D 01 with vst_live_state_<CH>.bin / vst_live_preset_<CH>.txt, writes a
// short silent WAV for RENDER_WAV|path (--style-sampler) and lists *.vst3 for --scan-vst.
// The names shared with the native host are fixed in shared/bridge.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace LiveArrangerVstHost
{
    internal static class Program
    {
        internal static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
        private static readonly object LogLock = new object();
        internal static string AppDir;

        private static int Main(string[] args)
        {
            AppDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiveArrangerStudio");
            try { Directory.CreateDirectory(AppDir); } catch { }

            string plugin = null, channel = null, stateFile = null, scanList = null;
            bool sampler = false, scan = false;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                bool hasValue = i + 1 < args.Length;
                if (a == "--plugin" && hasValue) plugin = args[++i];
                else if (a == "--channel" && hasValue) channel = args[++i];
                else if (a == "--state-file" && hasValue) stateFile = args[++i];
                else if (a == "--show-gui") { }
                else if (a == "--style-sampler") sampler = true;
                else if (a == "--scan-vst")
                {
                    scan = true;
                    if (hasValue && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) scanList = args[++i];
                }
                else return Usage("unknown or incomplete argument: " + a);
            }

            if (scan) return VstScanner.Run(scanList);
            if (sampler) return RunSampler();
            if (!string.IsNullOrEmpty(channel)) return new ChannelHost(plugin ?? "", channel, stateFile).Run();
            return Usage(null);
        }

        private static int Usage(string error)
        {
            if (error != null) Console.Error.WriteLine(error);
            Console.WriteLine("LiveArrangerVstHost (stand-in) usage:");
            Console.WriteLine("  --plugin \"<path>\" --channel \"<CH>\" [--state-file \"<file>\"] [--show-gui]");
            Console.WriteLine("  --style-sampler");
            Console.WriteLine("  --scan-vst [\"dir1;dir2\"]");
            return 1;
        }

        // Appends one line to a log file in appDir; the file is opened and closed per line.
        internal static void Log(string fileName, string line)
        {
            string path = Path.Combine(AppDir, fileName);
            lock (LogLock)
            {
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    try
                    {
                        using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                        {
                            byte[] b = Utf8NoBom.GetBytes(line + Environment.NewLine);
                            fs.Write(b, 0, b.Length);
                        }
                        return;
                    }
                    catch (IOException) { Thread.Sleep(5); }
                    catch (UnauthorizedAccessException) { return; }
                }
            }
        }

        // Writes a file so that it appears at once with its final content (temp name, then move).
        internal static void WriteFileAtomic(string path, byte[] data)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string tmp = Path.Combine(dir ?? "", "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllBytes(tmp, data);
            try
            {
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (IOException)
            {
                // Target held open by a reader (Windows): overwrite it in place instead.
                try { File.WriteAllBytes(path, data); } finally { try { File.Delete(tmp); } catch { } }
            }
        }

        // Opens (or creates) a file-backed memory map without a map name, sharing the file with
        // other processes. The file is grown to at least 'capacity' bytes.
        internal static MemoryMappedFile OpenSharedMap(string path, int capacity)
        {
            var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            try
            {
                if (fs.Length < capacity) fs.SetLength(capacity);
                return MemoryMappedFile.CreateFromFile(fs, null, fs.Length, MemoryMappedFileAccess.ReadWrite,
                    null, HandleInheritability.None, false);
            }
            catch { fs.Dispose(); throw; }
        }

        // Accepts clients on a named pipe forever; each client is handled on its own thread while
        // a new server instance already waits. Returns false if the first instance can't be created.
        internal static bool ServePipe(string pipeName, Action<Stream> handleClient, Action<int> clientCountChanged)
        {
            int clients = 0;
            bool first = true;
            while (true)
            {
                NamedPipeServerStream server;
                try
                {
                    server = new NamedPipeServerStream(pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.None);
                }
                catch (Exception ex)
                {
                    if (first) { Console.Error.WriteLine("cannot create pipe " + pipeName + ": " + ex.Message); return false; }
                    Thread.Sleep(200);
                    continue;
                }
                first = false;
                try { server.WaitForConnection(); }
                catch { server.Dispose(); Thread.Sleep(50); continue; }

                NamedPipeServerStream connected = server;
                if (clientCountChanged != null) clientCountChanged(Interlocked.Increment(ref clients));
                var t = new Thread(() =>
                {
                    try { handleClient(connected); }
                    catch { }
                    finally
                    {
                        try { connected.Dispose(); } catch { }
                        if (clientCountChanged != null) clientCountChanged(Interlocked.Decrement(ref clients));
                    }
                });
                t.IsBackground = true;
                t.Start();
            }
        }

        // ---- role 2: style sampler -------------------------------------------------------------

        private const string SamplerPipe = "LiveArrangerStyleSampler";
        private const string SamplerLog = "LiveArrangerVstHost_sampler.log";

        private static int RunSampler()
        {
            // Another sampler already serving? (On Windows a second process could add instances
            // of the same pipe name, so probe with a client first.)
            try
            {
                using (var probe = new NamedPipeClientStream(".", SamplerPipe, PipeDirection.Out))
                {
                    probe.Connect(200);
                    Console.Error.WriteLine("a style sampler is already running");
                    return 0;
                }
            }
            catch { }
            return ServePipe(SamplerPipe, HandleSamplerClient, null) ? 0 : 2;
        }

        private static void HandleSamplerClient(Stream s)
        {
            Decoder dec = Utf8NoBom.GetDecoder();
            var buf = new byte[4096];
            var chars = new char[Utf8NoBom.GetMaxCharCount(buf.Length)];
            var pending = new StringBuilder();
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            {
                int c = dec.GetChars(buf, 0, n, chars, 0);
                for (int i = 0; i < c; i++)
                {
                    char ch = chars[i];
                    if (ch == '\n') { SamplerLine(pending.ToString()); pending.Clear(); }
                    else if (ch != '\r') pending.Append(ch);
                }
            }
            if (pending.Length > 0) SamplerLine(pending.ToString());
        }

        private static void SamplerLine(string line)
        {
            if (line.Length == 0) return;
            Log(SamplerLog, line);
            const string render = "RENDER_WAV|";
            if (line.StartsWith(render, StringComparison.Ordinal))
            {
                string path = line.Substring(render.Length).Trim();
                if (path.Length == 0) return;
                try { WriteFileAtomic(path, SilentWav(0.25)); }
                catch (Exception ex) { Log(SamplerLog, "RENDER_WAV FAILED " + ex.Message); }
            }
        }

        private static byte[] SilentWav(double seconds)
        {
            const int rate = 44100, channels = 2, bits = 16;
            int blockAlign = channels * bits / 8;
            int dataLen = (int)(rate * seconds) * blockAlign;
            var ms = new MemoryStream(44 + dataLen);
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataLen); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)channels);
            w.Write(rate); w.Write(rate * blockAlign); w.Write((short)blockAlign); w.Write((short)bits);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataLen); w.Write(new byte[dataLen]);
            w.Flush();
            return ms.ToArray();
        }
    }

    // ---- role 3: plugin scan ---------------------------------------------------------------------
    internal static class VstScanner
    {
        internal static int Run(string list)
        {
            var dirs = new List<string>();
            if (!string.IsNullOrEmpty(list)) dirs.AddRange(list.Split(';'));
            else
            {
                dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "VST3"));
                dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Common", "VST3"));
                dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".vst3"));
                dirs.Add("/usr/lib/vst3");
                dirs.Add("/usr/local/lib/vst3");
            }
            var found = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string d in dirs)
            {
                string dir = d.Trim().Trim('"');
                if (dir.Length == 0 || !Directory.Exists(dir)) continue;
                Collect(Path.GetFullPath(dir), found, seen, 0);
            }
            var sb = new StringBuilder("{\"plugins\":[");
            for (int i = 0; i < found.Count; i++)
            {
                if (i > 0) sb.Append(',');
                string p = found[i].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                sb.Append("{\"name\":\"").Append(Esc(Path.GetFileNameWithoutExtension(p)))
                  .Append("\",\"path\":\"").Append(Esc(p)).Append("\"}");
            }
            sb.Append("]}");
            Program.WriteFileAtomic(Path.Combine(Program.AppDir, "vst3_scan_result.json"), Program.Utf8NoBom.GetBytes(sb.ToString()));
            Console.WriteLine("found " + found.Count + " VST3 plugin(s)");
            return 0;
        }

        private static string Esc(string s) { return s.Replace("\\", "\\\\").Replace("\"", "\\\""); }

        private static bool IsVst3(string path) { return path.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase); }

        private static void Collect(string dir, List<string> found, HashSet<string> seen, int depth)
        {
            if (depth > 32) return; // guards against symlink loops
            try
            {
                foreach (string f in Directory.GetFiles(dir))
                    if (IsVst3(f) && seen.Add(f)) found.Add(f);
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    if (IsVst3(sub)) { if (seen.Add(sub)) found.Add(sub); }
                    else Collect(sub, found, seen, depth + 1);
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }
    }
}
