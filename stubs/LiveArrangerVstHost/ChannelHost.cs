// Stand-in for LiveArrangerVstHost.exe: the channel role (--plugin/--channel). It receives raw
// MIDI on pipe LiveArrangerVstHost_<CH>, logs it, filters notes through the split hook file,
// renders a sine per held note into vst_pcm_<CH>.bin and answers the save-state SysEx F0 7D 01.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace LiveArrangerVstHost
{
    internal sealed class ChannelHost
    {
        // split hook layout (little-endian ints)
        private const int HookEnabled = 0, HookSplit = 4, HookOpenCount = 8, HookTotal = 12,
            HookLeftBlocked = 16, HookRightPassed = 20, HookLastNote = 24, HookLastBlocked = 28, HookSize = 32;

        private const int SampleRate = 44100, BlockFrames = 882, PcmHeader = 8, PcmCapacity = 16384;

        private sealed class Voice { public int Note; public int Velocity; public double Phase; }

        private readonly string plugin, channel, stateFile, logName;
        private byte[] loadedState;
        private readonly object noteLock = new object();
        private readonly Dictionary<int, Voice> held = new Dictionary<int, Voice>(); // key = midiChannel*128+note
        private MemoryMappedViewAccessor hook, pcm;

        public ChannelHost(string plugin, string channel, string stateFile)
        {
            this.plugin = plugin;
            this.channel = channel;
            this.stateFile = stateFile;
            logName = "LiveArrangerVstHost_" + channel + ".log";
        }

        public int Run()
        {
            string appDir = Program.AppDir;
            if (!string.IsNullOrEmpty(stateFile) && File.Exists(stateFile))
            {
                try
                {
                    loadedState = File.ReadAllBytes(stateFile);
                    Program.Log(logName, "STATE LOADED " + loadedState.Length + " bytes");
                }
                catch (Exception ex) { Console.Error.WriteLine("cannot read state file: " + ex.Message); }
            }

            int pid = Process.GetCurrentProcess().Id;
            hook = Program.OpenSharedMap(Path.Combine(appDir, "vst_split_hook_" + pid + ".bin"), HookSize).CreateViewAccessor(0, HookSize);
            for (int off = HookOpenCount; off < HookSize; off += 4) hook.Write(off, 0);
            hook.Write(HookLastNote, -1);

            pcm = Program.OpenSharedMap(Path.Combine(appDir, "vst_pcm_" + channel + ".bin"), PcmHeader + PcmCapacity)
                .CreateViewAccessor(0, PcmHeader + PcmCapacity);

            StartBackground(AudioLoop);
            StartBackground(ScalerLoop);

            bool ok = Program.ServePipe("LiveArrangerVstHost_" + channel, HandleClient,
                count => { lock (noteLock) hook.Write(HookOpenCount, count); });
            return ok ? 0 : 2;
        }

        private static void StartBackground(ThreadStart body)
        {
            var t = new Thread(() => { try { body(); } catch (Exception ex) { Console.Error.WriteLine(ex); } });
            t.IsBackground = true;
            t.Start();
        }

        // ---- MIDI parsing ------------------------------------------------------------------------

        private void HandleClient(Stream s)
        {
            var buf = new byte[4096];
            var msg = new List<byte>(16);
            int expected = 0;      // data bytes still expected for the current channel message
            bool inSysEx = false;
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    byte b = buf[i];
                    if (inSysEx)
                    {
                        if (b >= 0xF8) { Handle(new[] { b }); continue; } // real-time may interleave
                        if (b < 0x80 || b == 0xF7)
                        {
                            msg.Add(b);
                            if (b == 0xF7) { inSysEx = false; Handle(msg.ToArray()); msg.Clear(); }
                            else if (msg.Count == 3 && msg[1] == 0x7D && msg[2] == 0x01)
                            {   // "save your state now": act at once, no F7 follows
                                inSysEx = false; Handle(msg.ToArray()); msg.Clear();
                            }
                            continue;
                        }
                        inSysEx = false; // another status byte ends an unterminated SysEx
                        Handle(msg.ToArray()); msg.Clear();
                    }
                    if (b >= 0x80)
                    {
                        msg.Clear();
                        expected = 0;
                        if (b == 0xF0) { inSysEx = true; msg.Add(b); continue; }
                        int hi = b & 0xF0;
                        if (hi == 0x80 || hi == 0x90 || hi == 0xA0 || hi == 0xB0 || hi == 0xE0 || b == 0xF2) expected = 2;
                        else if (hi == 0xC0 || hi == 0xD0 || b == 0xF1 || b == 0xF3) expected = 1;
                        msg.Add(b);
                        if (expected == 0) { Handle(msg.ToArray()); msg.Clear(); }
                    }
                    else if (expected > 0)
                    {
                        msg.Add(b);
                        if (--expected == 0) { Handle(msg.ToArray()); msg.Clear(); }
                    }
                    // else: stray data byte, skipped
                }
            }
        }

        private void Handle(byte[] m)
        {
            if (m.Length == 0) return;
            bool blocked = false;
            byte st = m[0];
            int hi = st & 0xF0;
            if (m.Length == 3 && st == 0xF0 && m[1] == 0x7D && m[2] == 0x01) SaveState();
            else if (hi == 0x90 && m.Length == 3 && m[2] > 0) blocked = NoteOn(st & 0x0F, m[1], m[2]);
            else if ((hi == 0x80 || hi == 0x90) && m.Length == 3) NoteOff(st & 0x0F, m[1]);
            else if (hi == 0xB0 && m.Length == 3 && m[1] == 123) AllNotesOff(st & 0x0F);

            var sb = new StringBuilder(m.Length * 3 + 8);
            for (int i = 0; i < m.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(m[i].ToString("X2"));
            }
            if (blocked) sb.Append(" BLOCKED");
            Program.Log(logName, sb.ToString());
        }

        private bool NoteOn(int ch, int note, int vel)
        {
            lock (noteLock)
            {
                int enabled = hook.ReadInt32(HookEnabled), split = hook.ReadInt32(HookSplit);
                hook.Write(HookTotal, hook.ReadInt32(HookTotal) + 1);
                hook.Write(HookLastNote, note);
                if (enabled != 0 && note <= split)
                {
                    hook.Write(HookLeftBlocked, hook.ReadInt32(HookLeftBlocked) + 1);
                    hook.Write(HookLastBlocked, 1);
                    return true;
                }
                hook.Write(HookRightPassed, hook.ReadInt32(HookRightPassed) + 1);
                hook.Write(HookLastBlocked, 0);
                Voice v;
                int key = ch * 128 + note;
                if (!held.TryGetValue(key, out v)) held[key] = v = new Voice { Note = note };
                v.Velocity = vel;
                return false;
            }
        }

        private void NoteOff(int ch, int note) { lock (noteLock) held.Remove(ch * 128 + note); }

        private void AllNotesOff(int ch)
        {
            lock (noteLock)
            {
                var keys = new List<int>(held.Keys);
                foreach (int k in keys) if (k / 128 == ch) held.Remove(k);
            }
        }

        private void SaveState()
        {
            try
            {
                string appDir = Program.AppDir;
                byte[] state = loadedState ?? Program.Utf8NoBom.GetBytes(plugin);
                Program.WriteFileAtomic(Path.Combine(appDir, "vst_live_preset_" + channel + ".txt"),
                    Program.Utf8NoBom.GetBytes(Path.GetFileNameWithoutExtension(plugin)));
                Program.WriteFileAtomic(Path.Combine(appDir, "vst_live_state_" + channel + ".bin"), state);
            }
            catch (Exception ex) { Console.Error.WriteLine("save state failed: " + ex.Message); }
        }

        // ---- audio -------------------------------------------------------------------------------

        private void AudioLoop()
        {
            string dspPath = Path.Combine(Program.AppDir, "vst_dsp_" + channel + ".bin");
            var bytes = new byte[BlockFrames * 4];
            var dsp = new byte[16];
            int seq = pcm.ReadInt32(0);
            var clock = Stopwatch.StartNew();
            long next = 0;
            while (true)
            {
                float fader = 1f, pan = 0f, master = 1f;
                if (ReadDsp(dspPath, dsp))
                {
                    fader = Sane(BitConverter.ToSingle(dsp, 0), 1f);
                    pan = Math.Max(-1f, Math.Min(1f, Sane(BitConverter.ToSingle(dsp, 4), 0f)));
                    master = Sane(BitConverter.ToSingle(dsp, 8), 1f);
                }
                double gl = fader * master * (pan > 0 ? 1 - pan : 1);
                double gr = fader * master * (pan < 0 ? 1 + pan : 1);

                lock (noteLock)
                {
                    Array.Clear(bytes, 0, bytes.Length);
                    if (held.Count > 0)
                    {
                        var voices = new List<Voice>(held.Values);
                        for (int f = 0; f < BlockFrames; f++)
                        {
                            double sum = 0;
                            foreach (Voice v in voices)
                            {
                                double freq = 440.0 * Math.Pow(2.0, (v.Note - 69) / 12.0);
                                sum += 0.2 * v.Velocity / 127.0 * Math.Sin(v.Phase);
                                v.Phase += 2 * Math.PI * freq / SampleRate;
                                if (v.Phase > 2 * Math.PI) v.Phase -= 2 * Math.PI;
                            }
                            PutSample(bytes, f * 4, sum * gl);
                            PutSample(bytes, f * 4 + 2, sum * gr);
                        }
                    }
                }

                pcm.WriteArray(PcmHeader, bytes, 0, bytes.Length);
                pcm.Write(4, bytes.Length);
                Thread.MemoryBarrier();
                pcm.Write(0, ++seq);

                next += 20;
                long wait = next - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
                else if (wait < -200) next = clock.ElapsedMilliseconds; // fell far behind: resync
            }
        }

        private static float Sane(float v, float dflt) { return float.IsNaN(v) || float.IsInfinity(v) ? dflt : v; }

        private static void PutSample(byte[] b, int off, double x)
        {
            if (x > 1) x = 1; else if (x < -1) x = -1;
            short s = (short)Math.Round(x * 32767);
            b[off] = (byte)s;
            b[off + 1] = (byte)(s >> 8);
        }

        // Reads the 16-byte mixer state; false if the file is missing or shorter.
        private static bool ReadDsp(string path, byte[] dst)
        {
            try
            {
                if (!File.Exists(path)) return false;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    int got = 0, r;
                    while (got < 16 && (r = fs.Read(dst, got, 16 - got)) > 0) got += r;
                    return got == 16;
                }
            }
            catch { return false; }
        }

        // ---- scaler map --------------------------------------------------------------------------

        private void ScalerLoop()
        {
            string path = Path.Combine(Program.AppDir, "vst_scaler_map.txt");
            DateTime last = DateTime.MinValue;
            while (true)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        DateTime stamp = File.GetLastWriteTimeUtc(path);
                        if (stamp != last)
                        {
                            string content;
                            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            using (var r = new StreamReader(fs, Encoding.UTF8))
                                content = r.ReadToEnd();
                            last = stamp;
                            content = content.TrimEnd('\r', '\n').Replace("\r", "").Replace('\n', ' ');
                            Program.Log(logName, "SCALER_MAP|" + content);
                        }
                    }
                }
                catch { }
                Thread.Sleep(200);
            }
        }
    }
}
