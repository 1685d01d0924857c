using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;

namespace LiveArrangerNativeHost
{
    /// <summary>
    /// The native host's side of the link to its LiveArrangerVstHost processes: MIDI and command
    /// pipes, the shared mixer, split-hook and PCM files in appDir, and the user32 window helpers.
    /// </summary>
    public static class WinVstMidiInjector
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// Layout of vst_dsp_&lt;CH&gt;.bin, 16 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SharedChannelDspState
        {
            public float faderGain;
            public float panOffset;
            public float masterGain;
            public int fxBypassed;
        }

        /// <summary>
        /// The counters of vst_split_hook_&lt;pid&gt;.bin from offset 4: the file starts with int
        /// enabled, then these ints in this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SplitHookTelemetry
        {
            public int SplitPoint;
            public int HookedOpenCount;
            public int TotalNotesReceived;
            public int LeftNotesBlocked;
            public int RightNotesPassed;
            public int LastNoteNumber;
            public int LastNoteWasBlocked;
        }

        private const int SplitHookFileSize = 32;
        private const int PipeConnectTimeoutMs = 100;

        public static Process styleSamplerProcess = null;
        public static readonly object dspStateLock = new object();
        public static readonly Dictionary<string, SharedChannelDspState> channelDspStates = new Dictionary<string, SharedChannelDspState>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, int> lastSentMidiVol = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, int> lastSentMidiPan = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, NamedPipeClientStream> pipes = new Dictionary<string, NamedPipeClientStream>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> lastPcmSequence = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private static string AppDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiveArrangerStudio"); }
        }

        private static string ChannelPipeName(string channelKey)
        {
            return "LiveArrangerVstHost_" + (channelKey ?? "").ToUpperInvariant();
        }

        // ── PIPES ──

        /// <summary>
        /// Writes to a pipe over a cached connection. A pipe that does not connect within 100 ms
        /// is skipped; a broken connection is dropped and tried once anew.
        /// </summary>
        private static bool WriteToPipe(string pipeName, byte[] data)
        {
            lock (pipes)
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    NamedPipeClientStream pipe;
                    if (!pipes.TryGetValue(pipeName, out pipe) || pipe == null || !pipe.IsConnected)
                    {
                        DropPipe(pipeName);
                        try
                        {
                            pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
                            pipe.Connect(PipeConnectTimeoutMs);
                            pipes[pipeName] = pipe;
                        }
                        catch
                        {
                            try { if (pipe != null) pipe.Dispose(); } catch { }
                            return false;
                        }
                    }
                    try
                    {
                        pipe.Write(data, 0, data.Length);
                        pipe.Flush();
                        return true;
                    }
                    catch
                    {
                        DropPipe(pipeName);
                    }
                }
                return false;
            }
        }

        private static void DropPipe(string pipeName)
        {
            NamedPipeClientStream pipe;
            if (pipes.TryGetValue(pipeName, out pipe))
            {
                pipes.Remove(pipeName);
                try { if (pipe != null) pipe.Dispose(); } catch { }
            }
        }

        public static bool SendMidiToChannelPipe(string channelKey, byte[] midi)
        {
            if (string.IsNullOrEmpty(channelKey) || midi == null || midi.Length == 0) return false;
            return WriteToPipe(ChannelPipeName(channelKey), midi);
        }

        public static void ResetChannelMidiPipe(string channelKey)
        {
            lock (pipes) DropPipe(ChannelPipeName(channelKey));
        }

        /// <summary>
        /// Sends a note to one channel's host, or to every channel with a mixer state for "ALL".
        /// Velocity 0 goes out as a note-off. Returns how many pipes took the note.
        /// </summary>
        public static int TriggerNoteOnChannelPipe(string channelKey, int midiNote, int midiChannel, int velocity, out string log)
        {
            byte status = (byte)((velocity > 0 ? 0x90 : 0x80) | Math.Max(0, Math.Min(15, midiChannel)));
            byte[] msg = new byte[] { status, (byte)Math.Max(0, Math.Min(127, midiNote)), (byte)Math.Max(0, Math.Min(127, velocity)) };
            List<string> targets = new List<string>();
            if (string.IsNullOrEmpty(channelKey) || channelKey.Equals("ALL", StringComparison.OrdinalIgnoreCase))
            {
                lock (dspStateLock) targets.AddRange(channelDspStates.Keys);
            }
            else targets.Add(channelKey);

            int accepted = 0;
            StringBuilder sb = new StringBuilder();
            foreach (string ch in targets)
            {
                bool ok = SendMidiToChannelPipe(ch, msg);
                if (ok) accepted++;
                sb.Append(ch + (ok ? "=ok " : "=skipped "));
            }
            log = sb.ToString().Trim();
            return accepted;
        }

        /// <summary>
        /// One call is one write of UTF-8 text ending in a newline.
        /// </summary>
        public static bool SendToStyleSamplerPipe(string command)
        {
            if (string.IsNullOrEmpty(command)) return false;
            string text = command.EndsWith("\n") ? command : command + "\n";
            return WriteToPipe("LiveArrangerStyleSampler", Encoding.UTF8.GetBytes(text));
        }

        public static void EnsureStyleSamplerRunning()
        {
            try
            {
                if (styleSamplerProcess != null && !styleSamplerProcess.HasExited) return;
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string[] searchPaths = new string[] {
                    Path.Combine(baseDir, "LiveArrangerVstHost.exe"),
                    Path.Combine(AppDir, "LiveArrangerVstHost.exe"),
                    Path.Combine(baseDir, "native", "LiveArrangerVstHost", "build", "bin", "Release", "LiveArrangerVstHost.exe")
                };
                foreach (string exe in searchPaths)
                {
                    if (!File.Exists(exe)) continue;
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = exe,
                        Arguments = "--style-sampler",
                        WorkingDirectory = Path.GetDirectoryName(exe),
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    styleSamplerProcess = Process.Start(psi);
                    return;
                }
            }
            catch { }
        }

        // ── SHARED FILES ──

        private static MemoryMappedFile OpenMappedFile(string path, long capacity)
        {
            FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            try
            {
                if (fs.Length < capacity) fs.SetLength(capacity);
                return MemoryMappedFile.CreateFromFile(fs, null, 0, MemoryMappedFileAccess.ReadWrite, null, HandleInheritability.None, false);
            }
            catch
            {
                fs.Dispose();
                throw;
            }
        }

        /// <summary>
        /// A new channel starts audible: unity fader and master, centre pan, effects on.
        /// </summary>
        public static SharedChannelDspState GetOrInitChannelDspState(string channelKey)
        {
            lock (dspStateLock)
            {
                SharedChannelDspState st;
                if (!channelDspStates.TryGetValue(channelKey, out st))
                {
                    st = new SharedChannelDspState { faderGain = 1f, panOffset = 0f, masterGain = 1f, fxBypassed = 0 };
                    channelDspStates[channelKey] = st;
                }
                return st;
            }
        }

        public static void SyncSharedDspToChannelMemory(string channelKey)
        {
            try
            {
                SharedChannelDspState st = GetOrInitChannelDspState(channelKey);
                Directory.CreateDirectory(AppDir);
                string path = Path.Combine(AppDir, "vst_dsp_" + channelKey.ToUpperInvariant() + ".bin");
                using (MemoryMappedFile mmf = OpenMappedFile(path, Marshal.SizeOf(typeof(SharedChannelDspState))))
                using (MemoryMappedViewAccessor acc = mmf.CreateViewAccessor())
                {
                    acc.Write(0, ref st);
                    acc.Flush();
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes enabled and split point into the hook file of every host process.
        /// </summary>
        public static void UpdateAllSplitHooks(bool enabled, int splitPoint)
        {
            try
            {
                if (!Directory.Exists(AppDir)) return;
                foreach (string path in Directory.GetFiles(AppDir, "vst_split_hook_*.bin"))
                {
                    try
                    {
                        using (MemoryMappedFile mmf = OpenMappedFile(path, SplitHookFileSize))
                        using (MemoryMappedViewAccessor acc = mmf.CreateViewAccessor())
                        {
                            acc.Write(0, enabled ? 1 : 0);
                            acc.Write(4, splitPoint);
                            acc.Flush();
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        public static bool ReadSplitHookTelemetry(Process process, out SplitHookTelemetry telemetry)
        {
            telemetry = new SplitHookTelemetry();
            try
            {
                string path = Path.Combine(AppDir, "vst_split_hook_" + process.Id + ".bin");
                if (!File.Exists(path)) return false;
                using (MemoryMappedFile mmf = OpenMappedFile(path, SplitHookFileSize))
                using (MemoryMappedViewAccessor acc = mmf.CreateViewAccessor())
                {
                    acc.Read(4, out telemetry);
                }
                return true;
            }
            catch { return false; }
        }

        public static void UpdateAllScalerTables(string map)
        {
            try
            {
                Directory.CreateDirectory(AppDir);
                File.WriteAllText(Path.Combine(AppDir, "vst_scaler_map.txt"), map ?? "", new UTF8Encoding(false));
            }
            catch { }
        }

        public static int ParseIntInv(string s, int fallback)
        {
            int v;
            return int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        public static byte[] ReadJucePcmChunk(string channelKey)
        {
            return ReadPcmChunk("vst_pcm_" + (channelKey ?? "").ToUpperInvariant() + ".bin");
        }

        public static byte[] ReadCapturedPcmChunk(Process process)
        {
            try { return ReadPcmChunk("vst_pcm_" + process.Id + ".bin"); } catch { return null; }
        }

        /// <summary>
        /// The file holds int sequence, int byteCount, then 16-bit stereo PCM. Returns the PCM
        /// when the sequence moved since this file was last read, else null.
        /// </summary>
        private static byte[] ReadPcmChunk(string fileName)
        {
            try
            {
                string path = Path.Combine(AppDir, fileName);
                if (!File.Exists(path) || new FileInfo(path).Length <= 8) return null;
                using (MemoryMappedFile mmf = OpenMappedFile(path, 8))
                using (MemoryMappedViewAccessor acc = mmf.CreateViewAccessor())
                {
                    int sequence = acc.ReadInt32(0);
                    lock (lastPcmSequence)
                    {
                        int last;
                        if (lastPcmSequence.TryGetValue(fileName, out last) && last == sequence) return null;
                        lastPcmSequence[fileName] = sequence;
                    }
                    int count = Math.Max(0, Math.Min(acc.ReadInt32(4), (int)acc.Capacity - 8));
                    if (count == 0) return null;
                    byte[] pcm = new byte[count];
                    acc.ReadArray(8, pcm, 0, count);
                    return pcm;
                }
            }
            catch { return null; }
        }

        // ── WINDOWS (user32) ──

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll")]
        private static extern IntPtr GetMenu(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int GetMenuItemCount(IntPtr hMenu);

        [DllImport("user32.dll")]
        private static extern uint GetMenuItemID(IntPtr hMenu, int pos);

        [DllImport("user32.dll")]
        private static extern IntPtr GetSubMenu(IntPtr hMenu, int pos);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetMenuString(IntPtr hMenu, uint item, StringBuilder text, int maxCount, uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool AppendMenu(IntPtr hMenu, uint flags, UIntPtr newItemId, string newItem);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool ModifyMenu(IntPtr hMenu, uint position, uint flags, UIntPtr newItemId, string newItem);

        [DllImport("user32.dll")]
        private static extern bool DrawMenuBar(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int cmdShow);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        private const uint MF_BYCOMMAND = 0x0000, MF_BYPOSITION = 0x0400, MF_STRING = 0x0000;
        private const uint WM_COMMAND = 0x0111;
        private const uint SettingsMenuId = 0x7A51;

        /// <summary>
        /// IME, tooltip, message-only and other hidden helper windows are not plugin frames.
        /// </summary>
        public static bool IsInternalServiceOrHiddenHelperWindow(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero || !IsWindowVisible(hWnd)) return true;
            StringBuilder cls = new StringBuilder(256);
            GetClassName(hWnd, cls, cls.Capacity);
            string c = cls.ToString();
            return c == "IME" || c == "MSCTFIME UI" || c.StartsWith("tooltips_class", StringComparison.OrdinalIgnoreCase) ||
                   c.IndexOf("GDI+ Hook", StringComparison.OrdinalIgnoreCase) >= 0 || c == "Message" || c.StartsWith("HwndWrapper[", StringComparison.Ordinal) && GetTitle(hWnd).Length == 0;
        }

        private static string GetTitle(IntPtr hWnd)
        {
            StringBuilder sb = new StringBuilder(512);
            GetWindowText(hWnd, sb, sb.Capacity);
            return sb.ToString();
        }

        /// <summary>
        /// The visible top-level windows of a process, its main window first.
        /// </summary>
        public static List<IntPtr> FindProcessTopWindows(uint processId, IntPtr mainWindow)
        {
            List<IntPtr> found = new List<IntPtr>();
            if (mainWindow != IntPtr.Zero && !IsInternalServiceOrHiddenHelperWindow(mainWindow)) found.Add(mainWindow);
            EnumWindows(delegate(IntPtr hWnd, IntPtr lParam) {
                uint pid;
                GetWindowThreadProcessId(hWnd, out pid);
                if (pid == processId && !found.Contains(hWnd) && !IsInternalServiceOrHiddenHelperWindow(hWnd)) found.Add(hWnd);
                return true;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>
        /// Puts (or refreshes) an item in the plugin frame's menu bar that shows the current
        /// split, so the player sees what the host holds back.
        /// </summary>
        public static void EnsureCustomSettingsMenuInPluginFrame(IntPtr hFrame)
        {
            IntPtr menu = GetMenu(hFrame);
            if (menu == IntPtr.Zero) return;
            string text = WinMmMidiGrabber.SplitFilterEnabled
                ? "Split <= " + WinMmMidiGrabber.CurrentSplitMidi + " (" + WinMmMidiGrabber.FormatNoteName(WinMmMidiGrabber.CurrentSplitMidi) + ")"
                : "Split off";
            bool present = false;
            for (int i = 0; i < GetMenuItemCount(menu); i++)
            {
                if (GetMenuItemID(menu, i) == SettingsMenuId) { present = true; break; }
            }
            if (present) ModifyMenu(menu, SettingsMenuId, MF_BYCOMMAND | MF_STRING, (UIntPtr)SettingsMenuId, text);
            else AppendMenu(menu, MF_STRING, (UIntPtr)SettingsMenuId, text);
            DrawMenuBar(hFrame);
        }

        /// <summary>
        /// Finds the first menu command of the process's windows whose text holds the keyword and
        /// posts it to that window. Returns false when none is found.
        /// </summary>
        public static bool InvokeMenuCommandByKeyword(Process process, string keyword)
        {
            try
            {
                foreach (IntPtr hWnd in FindProcessTopWindows((uint)process.Id, process.MainWindowHandle))
                {
                    uint id = FindMenuCommand(GetMenu(hWnd), keyword, 0);
                    if (id != 0)
                    {
                        PostMessage(hWnd, WM_COMMAND, (IntPtr)id, IntPtr.Zero);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private static uint FindMenuCommand(IntPtr menu, string keyword, int depth)
        {
            if (menu == IntPtr.Zero || depth > 4) return 0;
            int count = GetMenuItemCount(menu);
            for (int i = 0; i < count; i++)
            {
                IntPtr sub = GetSubMenu(menu, i);
                if (sub != IntPtr.Zero)
                {
                    uint inner = FindMenuCommand(sub, keyword, depth + 1);
                    if (inner != 0) return inner;
                    continue;
                }
                StringBuilder sb = new StringBuilder(256);
                GetMenuString(menu, (uint)i, sb, sb.Capacity, MF_BYPOSITION);
                uint id = GetMenuItemID(menu, i);
                if (id != 0 && id != 0xFFFFFFFF && sb.ToString().Replace("&", "").IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) return id;
            }
            return 0;
        }
    }
}
