/*
 * Sets up the external audio host and builds the plug-in catalog for this form. Registry helpers
 * read stored MIDI input and audio output names from each child key's Settings subkey.
 * ClearMidiInRecursive walks a registry tree and writes the engine settings, using the saved*
 * fields and WinMmMidiGrabber values, into every Settings key it finds. EnsurePortableVstHost
 * fills saviVst3ExePath and saviVst2ExePath from fixed paths, a folder search or a download.
 * ScanVstFolders fills the shared plugins list from a cached scan file, an external scanner or a
 * folder walk, then sorts it, shows it in lstPlugins and hands it to ReportPluginsToServer.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace LiveArrangerNativeHost
{
    public partial class MainHostForm : Form
    {
        /// <summary>
        /// Returns the first usable MIDI input name stored under any child key's Settings subkey.
        /// Empty values, "No MIDI" and "0" are skipped. A registry error ends the stored-value
        /// search silently and falls through to the live device list.
        /// </summary>
        private string FindExistingMidiInString(Microsoft.Win32.RegistryKey root)
        {
            try {
                foreach (string subkeyName in root.GetSubKeyNames()) {
                    using (Microsoft.Win32.RegistryKey settings = root.OpenSubKey(subkeyName + "\\Settings", false)) {
                        if (settings != null) {
                            // With ??, MidiIn is read only when MidiIn0 is absent. A present but
                            // empty MidiIn0 is still a string, so it is rejected below and MidiIn
                            // is never tried for that key.
                            object val = settings.GetValue("MidiIn0") ?? settings.GetValue("MidiIn");
                            if (val is string) {
                                string s = ((string)val).Trim();
                                if (!string.IsNullOrEmpty(s) && !s.Equals("No MIDI", StringComparison.OrdinalIgnoreCase) && s != "0") {
                                    return s;
                                }
                            }
                        }
                    }
                }
            } catch {}

            // СТРОГО ТОЛЬКО РЕАЛЬНЫЙ ВИРТУАЛЬНЫЙ/ФИЗИЧЕСКИЙ MIDI-ИНТЕРФЕЙС — НИКОГДА WEB_MIDI!
            List<string> discovered = WinMmMidiGrabber.GetMidiInDeviceNames();
            // Only the first enumerated device is considered. If its name starts with WEB_MIDI,
            // later devices are not tried and the result is an empty string.
            if (discovered.Count > 0 && !discovered[0].StartsWith("WEB_MIDI")) {
                return discovered[0];
            }
            return ""; // Ничего рабочего. НЕ отдаем браузерную эмуляцию!
        }

        /// <summary>
        /// Does the same walk for the audio output. The stored name is normalized before the empty,
        /// "No Wave" and "0" checks, so the returned value is already in the form that gets written
        /// back. With no usable stored value, or after a registry error, the default MME output
        /// name is returned.
        /// </summary>
        private string FindExistingWaveOutString(Microsoft.Win32.RegistryKey root)
        {
            try {
                foreach (string subkeyName in root.GetSubKeyNames()) {
                    using (Microsoft.Win32.RegistryKey settings = root.OpenSubKey(subkeyName + "\\Settings", false)) {
                        if (settings != null) {
                            object val = settings.GetValue("WaveOut");
                            if (val is string) {
                                string s = WinMmMidiGrabber.NormalizeWaveOutDeviceName(((string)val).Trim());
                                if (!string.IsNullOrEmpty(s) && !s.Equals("No Wave", StringComparison.OrdinalIgnoreCase) && s != "0") {
                                    return s;
                                }
                            }
                        }
                    }
                }
            } catch {}
            return WinMmMidiGrabber.GetDefaultMmeWaveOutDeviceName();
        }

        /// <summary>
        /// Writes the full set of engine settings into one Settings key. All writes sit in a single
        /// try, so a failure part-way stops the remaining writes and the caller never sees an
        /// error.
        /// </summary>
        private void WriteNoMidiAndSharedWaveValues(Microsoft.Win32.RegistryKey sub, string waveOutName)
        {
            try {
                string midiToWrite = savedMidiInDevice;
                // This prefix test ignores case. The tests on discovered[0] below use the default
                // StartsWith comparison.
                if (string.IsNullOrEmpty(midiToWrite) || midiToWrite.StartsWith("WEB_MIDI", StringComparison.OrdinalIgnoreCase))
                {
                    // Попытка отыскать виртуальный интерфейс в WinMM
                    List<string> discovered = WinMmMidiGrabber.GetMidiInDeviceNames();
                    if (discovered.Count > 0 && !discovered[0].StartsWith("WEB_MIDI")) {
                        midiToWrite = discovered[0];
                    } else {
                        // The discovered virtual port name can be null, which is why both writes
                        // below coalesce to an empty string.
                        midiToWrite = WinMmMidiGrabber.DiscoveredVirtualMidiInName ?? "";
                    }
                }

                // MidiIn and MidiIn0 receive the same name, so whichever value the engine reads
                // finds the chosen input.
                sub.SetValue("MidiIn", midiToWrite ?? "", Microsoft.Win32.RegistryValueKind.String);
                sub.SetValue("MidiIn0", midiToWrite ?? "", Microsoft.Win32.RegistryValueKind.String);

                // Slot 1: записываем второй обнаруженный порт напрямую
                if (!string.IsNullOrEmpty(WinMmMidiGrabber.DiscoveredVirtualMidiInName) && 
                    !string.Equals(midiToWrite, WinMmMidiGrabber.DiscoveredVirtualMidiInName, StringComparison.OrdinalIgnoreCase)) {
                    sub.SetValue("MidiIn1", WinMmMidiGrabber.DiscoveredVirtualMidiInName, Microsoft.Win32.RegistryValueKind.String);
                } else {
                    sub.SetValue("MidiIn1", "", Microsoft.Win32.RegistryValueKind.String);
                }
                // Slots 2 through 15 (14 values) are written empty, which clears inputs left over
                // from earlier runs.
                for (int i = 2; i <= 15; i++)
                {
                    sub.SetValue("MidiIn" + i, "", Microsoft.Win32.RegistryValueKind.String);
                }
                
                // Диапазон нот клавиатуры (C-2 .. G8)
                sub.SetValue("Zone0Lo", 0, Microsoft.Win32.RegistryValueKind.DWord); sub.SetValue("Zone0Hi", 127, Microsoft.Win32.RegistryValueKind.DWord);
                // Both zones cover MIDI notes 0 to 127, the whole note range, so neither zone
                // filters any key.
                sub.SetValue("Zone1Lo", 0, Microsoft.Win32.RegistryValueKind.DWord); sub.SetValue("Zone1Hi", 127, Microsoft.Win32.RegistryValueKind.DWord);
                
                // Пишем split-ноту из Control Panel Live Arranger в движок
                sub.SetValue("LiveArrangerSplitMidi", WinMmMidiGrabber.CurrentSplitMidi, Microsoft.Win32.RegistryValueKind.DWord);
                // The boolean is stored as a DWORD: 1 when the split filter is on, 0 when it is
                // off.
                sub.SetValue("LiveArrangerSplitEnabled", WinMmMidiGrabber.SplitFilterEnabled ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                
                // Autosave
                sub.SetValue("Autosave", 1, Microsoft.Win32.RegistryValueKind.DWord);
                
                // Обработка Wave-Out устройства: MME → WaveOut, ASIO → AsioDriver
                string finalWaveOut = WinMmMidiGrabber.NormalizeWaveOutDeviceName(!string.IsNullOrEmpty(savedWaveOutDevice) ? savedWaveOutDevice : waveOutName);
                // The old value is removed before it is rewritten. The false argument makes a
                // missing value a no-op rather than an error.
                try { sub.DeleteValue("WaveOut", false); } catch { }
                sub.SetValue("WaveOut", finalWaveOut, Microsoft.Win32.RegistryValueKind.String);
                sub.SetValue("WaveOut0", finalWaveOut, Microsoft.Win32.RegistryValueKind.String);

                // An ASIO selection also names its driver. For example, "ASIO: Card" gives
                // Substring(5) = " Card", which trims to "Card".
                if (finalWaveOut.StartsWith("ASIO:", StringComparison.OrdinalIgnoreCase))
                {
                    string asioDriverName = finalWaveOut.Substring(5).Trim();
                    sub.SetValue("AsioDriver", asioDriverName, Microsoft.Win32.RegistryValueKind.String);
                }
                else
                {
                    // For a non-ASIO output, any AsioDriver value from an earlier ASIO choice is
                    // removed.
                    try { sub.DeleteValue("AsioDriver", false); } catch { }
                }
                // WaveIn is deleted only when it exists and is not a string. A string WaveIn is
                // left as it is.
                try { if (sub.GetValue("WaveIn") != null && !(sub.GetValue("WaveIn") is string)) sub.DeleteValue("WaveIn", false); } catch { }

                // Zero or negative saved values fall back to 44100 Hz and 512 samples.
                sub.SetValue("SampleRate", savedSampleRate > 0 ? savedSampleRate : 44100, Microsoft.Win32.RegistryValueKind.DWord);
                sub.SetValue("BlockSize", savedBufferSize > 0 ? savedBufferSize : 512, Microsoft.Win32.RegistryValueKind.DWord);
                sub.SetValue("SampleRate", savedSampleRate > 0 ? savedSampleRate : 44100, Microsoft.Win32.RegistryValueKind.DWord);
                sub.SetValue("BlockSize", savedBufferSize > 0 ? savedBufferSize : 512, Microsoft.Win32.RegistryValueKind.DWord);
                
                // Заставляем открывать окно редактора плагина
                sub.SetValue("Edit", 1, Microsoft.Win32.RegistryValueKind.DWord);
                sub.SetValue("ShowEdit", 1, Microsoft.Win32.RegistryValueKind.DWord);
                sub.SetValue("PluginEdit", 1, Microsoft.Win32.RegistryValueKind.DWord);
                // The on-screen keyboard, tool bar and status bar are switched off by writing 0.
                sub.SetValue("ShowKeyboard", 0, Microsoft.Win32.RegistryValueKind.DWord);
                sub.SetValue("ToolBar", 0, Microsoft.Win32.RegistryValueKind.DWord);
                sub.SetValue("StatusBar", 0, Microsoft.Win32.RegistryValueKind.DWord);
            } catch { }
        }

        /// <summary>
        /// Walks the tree depth-first. Every subkey named Settings at any depth, compared without
        /// case, gets the engine values, and the walk continues inside Settings keys too. Subkeys
        /// are opened writable. One that fails to open or throws is skipped, and its siblings are
        /// still processed.
        /// </summary>
        private void ClearMidiInRecursive(Microsoft.Win32.RegistryKey key, string waveOutName)
        {
            foreach (string subName in key.GetSubKeyNames())
            {
                try {
                    using (Microsoft.Win32.RegistryKey sub = key.OpenSubKey(subName, true))
                    {
                        if (sub != null)
                        {
                            if (subName.Equals("Settings", StringComparison.OrdinalIgnoreCase))
                            {
                                WriteNoMidiAndSharedWaveValues(sub, waveOutName);
                            }
                            ClearMidiInRecursive(sub, waveOutName);
                        }
                    }
                } catch {}
            }
        }

        /// <summary>
        /// Tries three extractors in order. After each of the first two, it stops as soon as any
        /// .exe exists anywhere under destDir, so success is judged by the presence of an
        /// executable, not by an exit code. A missing zip returns at once without creating destDir.
        /// </summary>
        private static void ExtractZipArchiveSafe(string zipPath, string destDir)
        {
            if (!File.Exists(zipPath)) return;
            if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);
            
            // Для Windows 10 / 11 встроенный tar.exe распаковывает ZIP-файлы
            try {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "tar.exe";
                psi.Arguments = "-xf \"" + zipPath + "\" -C \"" + destDir + "\"";
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                using (Process p = Process.Start(psi))
                {
                    // Waits up to 5 seconds. If tar is still running, the check is skipped and the
                    // next extractor runs, without killing the tar process.
                    if (p != null && p.WaitForExit(5000))
                    {
                        // An executable left from an earlier extraction also counts as success
                        // here.
                        if (Directory.GetFiles(destDir, "*.exe", SearchOption.AllDirectories).Length > 0) return; // Успех!
                    }
                }
            } catch {}

            // Встроенный Windows Shell ZIP-ридер
            try {
                // Uses the shell COM object through late binding. Every call goes through
                // InvokeMember, so no interop types are needed.
                Type shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType != null) {
                    object shell = Activator.CreateInstance(shellType);
                    object zipFolder = shellType.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object[] { Path.GetFullPath(zipPath) });
                    object destFolder = shellType.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object[] { Path.GetFullPath(destDir) });
                    if (zipFolder != null && destFolder != null) {
                        object items = zipFolder.GetType().InvokeMember("Items", BindingFlags.InvokeMethod, null, zipFolder, null);
                        destFolder.GetType().InvokeMember("CopyHere", BindingFlags.InvokeMethod, null, destFolder, new object[] { items, 0x4 | 0x10 | 0x200 | 0x400 });
                        if (Directory.GetFiles(destDir, "*.exe", SearchOption.AllDirectories).Length > 0) return;
                    }
                }
            } catch {}

            // Попытка 3: штатный PowerShell Expand-Archive
            try {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell.exe";
                // Single quotes are doubled because the paths sit inside single-quoted PowerShell
                // literals. For example, a'b becomes a''b and stays one literal.
                psi.Arguments = "-NoProfile -NonInteractive -Command \"Expand-Archive -Force -LiteralPath '" + zipPath.Replace("'", "''") + "' -DestinationPath '" + destDir.Replace("'", "''") + "'\"";
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                using (Process p = Process.Start(psi))
                {
                    // The last attempt is not checked here. Callers inspect the destination folder
                    // themselves.
                    if (p != null) p.WaitForExit(8000);
                }
            } catch {}
        }

        /// <summary>
        /// Fills saviVst3ExePath and saviVst2ExePath in four stages: fixed candidate paths, a
        /// recursive search of install roots, then a download and extraction for whichever path is
        /// still empty or missing. An earlier stage always wins over a later one.
        /// </summary>
        private void EnsurePortableVstHost()
        {
            try {
                // Allows the newer TLS versions for the downloads below. The try leaves the
                // setting unchanged if the runtime rejects this combination.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls | SecurityProtocolType.Tls13;
            } catch { }

            string savihost3Dir = Path.Combine(appDir, "savihost3x64");
            string savihost2Dir = Path.Combine(appDir, "savihostx64");
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            
            // 1. Поиск готовых хостов рядом с .exe (мгновенно и без интернета)
            string[] v3Paths = new string[] { 
                Path.Combine(appDir, "savihost3x64.exe"), 
                Path.Combine(savihost3Dir, "savihost.exe"),
                Path.Combine(savihost3Dir, "savihost3x64.exe"),
                Path.Combine(baseDir, "savihost3x64.exe"),
                Path.Combine(baseDir, "savihost3x64", "savihost.exe")
            };
            // The array order sets the priority: the first existing candidate is kept and the loop
            // stops.
            foreach (string p in v3Paths) {
                if (File.Exists(p)) { saviVst3ExePath = p; break; }
            }
            
            string[] v2Paths = new string[] { 
                Path.Combine(appDir, "savihostx64.exe"), 
                Path.Combine(savihost2Dir, "savihost.exe"),
                Path.Combine(savihost2Dir, "savihostx64.exe"),
                Path.Combine(baseDir, "savihostx64.exe"),
                Path.Combine(baseDir, "savihostx64", "savihost.exe")
            };
            foreach (string p in v2Paths) {
                if (File.Exists(p)) { saviVst2ExePath = p; break; }
            }

            // 2. Глубокий рекурсивный поиск во всех стандартных папках установки Savihost
            string[] standardRoots = new string[] {
                "C:\\Program Files\\Steinberg\\VST3PluginTestHost",
                "C:\\Program Files\\Savihost",
                "C:\\Program Files (x86)\\Savihost",
                "C:\\VSTHost",
                appDir
            };
            // The folder search only fills paths that are still empty after the fixed candidates.
            foreach (string root in standardRoots) {
                if (Directory.Exists(root)) {
                    try {
                        // Because of the IsNullOrEmpty guards, the first matching file in
                        // enumeration order is kept and later matches are ignored. An access error
                        // inside one root abandons only that root.
                        foreach (string exe in Directory.GetFiles(root, "*.exe", SearchOption.AllDirectories)) {
                            string fname = Path.GetFileName(exe).ToLowerInvariant();
                            if (string.IsNullOrEmpty(saviVst3ExePath)) {
                                if (fname.Contains("savihost3") || fname.Contains("vst3plugintesthost") || fname.Contains("savihost_vst3")) saviVst3ExePath = exe;
                            }
                            if (string.IsNullOrEmpty(saviVst2ExePath)) {
                                // A name containing savihost but no "3" counts as the VST2 host.
                                // For example, savihost.exe qualifies, while savihost3x64.exe does
                                // not, because it contains "3" and not the substring savihostx64.
                                if (fname.Contains("savihostx64") || (fname.Contains("savihost") && !fname.Contains("3"))) saviVst2ExePath = exe;
                            }
                        }
                    } catch {}
                }
            }

            // 3. Качаем и ставим портативный VST3 Host (savihost3x64)
            if (string.IsNullOrEmpty(saviVst3ExePath) || !File.Exists(saviVst3ExePath)) {
                try {
                    Log("[SETUP] Проверка VST3 64-bit Audio Host...");
                    string zip3 = Path.Combine(appDir, "savihost3x64.zip");
                    bool downloaded = false;
                    // The relay copy is tried first when relayBaseUrl is set. Otherwise that entry
                    // is empty and the continue below skips it.
                    string[] urls3 = new string[] { 
                        !string.IsNullOrEmpty(relayBaseUrl) ? relayBaseUrl.TrimEnd('/') + "/vst/savihost3x64.zip" : "",
                        "https://vsthost-downloads.example/programs/savihost3x64.zip"
                    };
                    
                    foreach (string u in urls3) {
                        if (string.IsNullOrEmpty(u)) continue;
                        try {
                            using (WebClient wc = new WebClient()) { 
                                wc.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0 LiveArrangerAudioHost"; 
                                wc.DownloadFile(u, zip3); 
                                // Only a file over 100,000 bytes counts as a real archive. A
                                // smaller download that does not throw moves on to the next URL
                                // without trying curl.
                                if (File.Exists(zip3) && new FileInfo(zip3).Length > 100000) { downloaded = true; break; }
                            }
                        } catch {
                            // curl is used only when WebClient throws. It writes to the same zip
                            // path; -f makes HTTP errors fail instead of saving the response body,
                            // and -L follows redirects.
                            try {
                                ProcessStartInfo curlPsi = new ProcessStartInfo();
                                curlPsi.FileName = "curl.exe";
                                curlPsi.Arguments = "-f -s -L -o \"" + zip3 + "\" \"" + u + "\"";
                                curlPsi.CreateNoWindow = true;
                                curlPsi.UseShellExecute = false;
                                bool curlExited;
                                // Waits up to 10 seconds. If curl has not exited by then,
                                // curlExited is false and the file is not accepted.
                                using (Process p = Process.Start(curlPsi)) curlExited = p.WaitForExit(10000);
                                if (curlExited && File.Exists(zip3) && new FileInfo(zip3).Length > 100000) { downloaded = true; break; }
                            } catch {}
                        }
                    }
                    
                    // Extraction runs only for a download that passed the size check.
                    if (downloaded && File.Exists(zip3)) {
                        if (!Directory.Exists(savihost3Dir)) Directory.CreateDirectory(savihost3Dir);
                        ExtractZipArchiveSafe(zip3, savihost3Dir);
                    }
                } catch (Exception ex) { Log("[WARN] Загрузка VST3 хоста: " + ex.Message); }
                
                // Any .exe already under the folder is used even when nothing new was downloaded,
                // and the first file GetFiles returns is taken.
                if (Directory.Exists(savihost3Dir)) {
                    string[] exes = Directory.GetFiles(savihost3Dir, "*.exe", SearchOption.AllDirectories);
                    if (exes.Length > 0) {
                        saviVst3ExePath = exes[0];
                        Log("[OK] Портативный VST3 Host готов: " + saviVst3ExePath);
                    }
                }
            } else { Log("[OK] VST3 Host найден: " + saviVst3ExePath); }

            // 4. Качаем и ставим портативный VST2 Host (savihostx64)
            if (string.IsNullOrEmpty(saviVst2ExePath) || !File.Exists(saviVst2ExePath)) {
                try {
                    string zip2 = Path.Combine(appDir, "savihostx64.zip");
                    bool downloaded = false;
                    string[] urls2 = new string[] { 
                        !string.IsNullOrEmpty(relayBaseUrl) ? relayBaseUrl.TrimEnd('/') + "/vst/savihostx64.zip" : "",
                        "https://vsthost-downloads.example/programs/savihostx64.zip"
                    };
                    
                    foreach (string u in urls2) {
                        if (string.IsNullOrEmpty(u)) continue;
                        try {
                            using (WebClient wc = new WebClient()) { 
                                wc.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0 LiveArrangerAudioHost"; 
                                wc.DownloadFile(u, zip2); 
                                if (File.Exists(zip2) && new FileInfo(zip2).Length > 100000) { downloaded = true; break; }
                            }
                        } catch {
                            try {
                                ProcessStartInfo curlPsi = new ProcessStartInfo();
                                curlPsi.FileName = "curl.exe";
                                curlPsi.Arguments = "-f -s -L -o \"" + zip2 + "\" \"" + u + "\"";
                                curlPsi.CreateNoWindow = true;
                                curlPsi.UseShellExecute = false;
                                bool curlExited;
                                using (Process p = Process.Start(curlPsi)) curlExited = p.WaitForExit(10000);
                                if (curlExited && File.Exists(zip2) && new FileInfo(zip2).Length > 100000) { downloaded = true; break; }
                            } catch {}
                        }
                    }
                    
                    if (downloaded && File.Exists(zip2)) {
                        if (!Directory.Exists(savihost2Dir)) Directory.CreateDirectory(savihost2Dir);
                        ExtractZipArchiveSafe(zip2, savihost2Dir);
                    }
                } catch {}

                if (Directory.Exists(savihost2Dir)) {
                    string[] exes = Directory.GetFiles(savihost2Dir, "*.exe", SearchOption.AllDirectories);
                    if (exes.Length > 0) {
                        saviVst2ExePath = exes[0];
                        Log("[OK] Портативный VST2 Host готов: " + saviVst2ExePath);
                    }
                }
            } else { Log("[OK] VST2 Host найден: " + saviVst2ExePath); }
        }

        /// <summary>
        /// Classifies by substring match over the lower-cased name and path joined with a space.
        /// Entries containing "patchwork" count only if they also contain "synth". Any match from
        /// the exclusion list returns false, and everything else returns true.
        /// </summary>
        private bool IsVstInstrumentFile(string pluginName, string fullPath)
        {
            // Joining the path means a keyword in a folder name also counts. For example, a
            // plug-in stored under a folder named compressor is excluded whatever its own name is.
            string r = (pluginName + " " + fullPath).ToLowerInvariant();

            // ЧЕРНЫЙ СПИСОК ЭФФЕКТОВ И УТИЛИТ — ГАРАНТИРОВАННО ИСКЛЮЧАЕМ ИЗ КАТАЛОГА!
            if (r.Contains("patchwork")) return r.Contains("synth");
            string[] excludeEffects = new string[] {
                "equalizer", "pro-q", "pro-c", "pro-l", "pro-r", "pro-mb", "pro-ds", "pro-g",
                "compressor", "maximizer", "valhalla", "echoboy", "decapitator", "smart:eq",
                "smart:comp", "soothe2", "gullfoss", "trackspacer", "fabfilter", "waveshell",
                "soundtoys", "altiverb", "autotune", "auto-tune", "melodyne", "vocalign",
                "rx 1", "rx 2", "rx 3", "rx 4", "rx 5", "rx 6", "rx 7", "rx 8", "rx 9", "rx 10", "rx 11"
            };
            foreach (string ex in excludeEffects) {
                if (r.Contains(ex)) return false;
            }

            // БЕЛЫЙ СПИСОК СИНТЕЗАТОРОВ ВСЕГДА ВКЛЮЧАЕМ
            foreach (string wl in KnownVstInstrumentWhitelist) {
                if (r.Contains(wl.ToLowerInvariant())) return true;
            }

            // Всё остальное — инструменты по умолчанию
            return true;
        }

        /// <summary>
        /// Returns the first existing scanner executable: next to the running program, then in
        /// appDir, then in the build output path under the base directory. Returns an empty string
        /// when none exists.
        /// </summary>
        private string ResolveVstHostExePath()
        {
            string[] paths = new string[] {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LiveArrangerVstHost.exe"),
                Path.Combine(appDir, "LiveArrangerVstHost.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native", "LiveArrangerVstHost", "build", "bin", "Release", "LiveArrangerVstHost.exe")
            };
            foreach (string p in paths) {
                if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
            }
            return "";
        }

        private static string UnescapeJsonString(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\\"", "\"").Replace("\\\\", "\\").Replace("\\/", "/");
        }

        /// <summary>
        /// Reads the scanner output with regular expressions instead of a JSON parser. Only .vst3
        /// entries that exist on disk, as a file or a folder, are kept. The plugins list is
        /// replaced only when at least one entry survives. Otherwise, or on any exception, it
        /// returns false and leaves plugins untouched.
        /// </summary>
        private bool LoadPluginsFromNativeScanJson(string jsonFilePath)
        {
            try {
                if (!File.Exists(jsonFilePath)) return false;
                string json = File.ReadAllText(jsonFilePath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json)) return false;

                // [^{}]* matches only brace pairs with nothing nested inside. For an entry that
                // holds a nested object, only the innermost object is matched.
                Regex objReg = new Regex(@"\{[^{}]*\}");
                MatchCollection objs = objReg.Matches(json);
                HashSet<string> dedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                List<PluginItem> loaded = new List<PluginItem>();

                foreach (Match obj in objs) {
                    string s = obj.Value;
                    // The value pattern accepts backslash-escaped characters, so an escaped quote
                    // inside a name does not end the match early.
                    Match nM = Regex.Match(s, "\"name\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
                    Match pM = Regex.Match(s, "\"path\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
                    if (nM.Success && pM.Success) {
                        string name = UnescapeJsonString(nM.Groups[1].Value).Trim();
                        string path = UnescapeJsonString(pM.Groups[1].Value).Trim();
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(path) && path.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase)) {
                            if (File.Exists(path) || Directory.Exists(path)) {
                                // The key combines name and path, ignoring case. The same name at
                                // two different paths yields two entries, while an exact repeat is
                                // dropped.
                                string key = name + "|" + path;
                                if (!dedup.Contains(key)) {
                                    dedup.Add(key);
                                    loaded.Add(new PluginItem { Name = name, FilePath = path, Format = "VST3" });
                                }
                            }
                        }
                    }
                }
                if (loaded.Count > 0) {
                    plugins.Clear();
                    plugins.AddRange(loaded);
                    return true;
                }
            } catch {}
            return false;
        }

        /// <summary>
        /// Builds the catalog through three fallbacks. First it reads the cached scan file, unless
        /// forceRescan is set. Next it runs the external scanner, which writes that same file. Last
        /// it walks the folders directly. Every path then sorts, filters and reports the result.
        /// </summary>
        private void ScanVstFolders(bool forceRescan = false)
        {
            string nativeScanFile = Path.Combine(appDir, "vst3_scan_result.json");
            bool loadedSuccessfully = false;

            if (!forceRescan && File.Exists(nativeScanFile)) {
                loadedSuccessfully = LoadPluginsFromNativeScanJson(nativeScanFile);
            }

            if (!loadedSuccessfully) {
                string vstHostExe = ResolveVstHostExePath();
                if (!string.IsNullOrEmpty(vstHostExe)) {
                    try {
                        List<string> validDirs = new List<string>();
                        foreach (string d in vstDirs) {
                            if (!string.IsNullOrEmpty(d) && Directory.Exists(d)) validDirs.Add(d);
                        }
                        string qt = '"'.ToString();
                        // Valid folders are joined with ';' into one quoted argument. For example,
                        // two folders give --scan-vst "C:\A;C:\B", and no valid folder gives the
                        // bare flag.
                        string argsDirs = validDirs.Count > 0 ? "--scan-vst " + qt + string.Join(";", validDirs.ToArray()) + qt : "--scan-vst";
                            
                        ProcessStartInfo psi = new ProcessStartInfo();
                        psi.FileName = vstHostExe;
                        psi.Arguments = argsDirs;
                        psi.WorkingDirectory = Path.GetDirectoryName(vstHostExe);
                        psi.UseShellExecute = false;
                        psi.CreateNoWindow = true;
                            
                        using (Process p = Process.Start(psi)) {
                            // Waits up to 120 seconds. The scan file is read afterwards whether or
                            // not the process exited in time.
                            if (p != null) p.WaitForExit(120000);
                        }
                        loadedSuccessfully = LoadPluginsFromNativeScanJson(nativeScanFile);
                    } catch {}
                }
            }

            // The folder walk starts from an empty list and shares one dedup set across all
            // folders, so a plug-in found under two roots is added once.
            if (!loadedSuccessfully) {
                plugins.Clear();
                HashSet<string> dedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string d in vstDirs) {
                    if (Directory.Exists(d)) { try { ScanDirRecursive(d, 0, dedup); } catch {} }
                }
            }

            // Sorts by name, ignoring case, before filtering, so the list box shows items in the
            // same order.
            plugins.Sort(delegate(PluginItem a, PluginItem b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            FilterPluginList();
            Log("[SCAN] VST3 instruments ready: " + plugins.Count);
            // The report is sent after every scan, including one that found nothing.
            ReportPluginsToServer();
        }

        /// <summary>
        /// Builds the JSON by hand from vstDirs and plugins and saves it to
        /// scanned_vst_plugins.json. It then posts the same payload on a background task.
        /// Backslashes are doubled and double quotes become single quotes, so C:\VST is written as
        /// C:\\VST.
        /// </summary>
        public void ReportPluginsToServer()
        {
            try {
                // The timestamp is set first, so a failed attempt still records when it was made.
                lastScanReportAttempt = DateTime.UtcNow;
                string qt = '"'.ToString();
                StringBuilder pathsJson = new StringBuilder();
                pathsJson.Append("{" + qt + "scannedPaths" + qt + ":[");
                for (int i = 0; i < vstDirs.Count; i++) {
                    if (i > 0) pathsJson.Append(",");
                    pathsJson.Append(qt + vstDirs[i].Replace("\\", "\\\\").Replace(qt, "'") + qt);
                }
                pathsJson.Append("]," + qt + "plugins" + qt + ":[");

                for (int i = 0; i < plugins.Count; i++) {
                    if (i > 0) pathsJson.Append(",");
                    string pName = plugins[i].Name.Replace("\\", "\\\\").Replace(qt, "'");
                    string pPath = plugins[i].FilePath.Replace("\\", "\\\\").Replace(qt, "'");
                    // Every entry is labelled with the category Synth, and the format comes from
                    // the item itself.
                    pathsJson.Append("{" + qt + "name" + qt + ":" + qt + pName + qt + "," + qt + "filePath" + qt + ":" + qt + pPath + qt + "," + qt + "format" + qt + ":" + qt + plugins[i].Format + qt + "," + qt + "category" + qt + ":" + qt + "Synth" + qt + "}");
                }
                pathsJson.Append("]}");
                string jsonPayload = pathsJson.ToString();
                string jsonFile = Path.Combine(appDir, "scanned_vst_plugins.json");
                // A failed write is ignored here, but the curl fallback later needs this file to
                // exist.
                try { File.WriteAllText(jsonFile, jsonPayload, Encoding.UTF8); } catch {}

                try {
                    if (this.InvokeRequired) this.BeginInvoke(new Action(delegate { }));
                } catch {}

                // Uploading runs off the calling thread, so the method returns before any result
                // is known. The outcome shows up only in the log and in reportedScanConfirmed.
                Task.Run(delegate {
                    bool ok = false;
                    List<string> relayUrls = new List<string>();
                    if (!string.IsNullOrEmpty(relayBaseUrl)) {
                        relayUrls.Add(relayBaseUrl.TrimEnd('/') + "/api/vst/report-scan");
                        // When the base URL contains one of the markers ais-dev- or ais-pre-, the
                        // variant with the other marker is added as the second target. The two
                        // local port 3000 addresses always come last.
                        if (relayBaseUrl.Contains("ais-dev-")) relayUrls.Add(relayBaseUrl.Replace("ais-dev-", "ais-pre-").TrimEnd('/') + "/api/vst/report-scan");
                        else if (relayBaseUrl.Contains("ais-pre-")) relayUrls.Add(relayBaseUrl.Replace("ais-pre-", "ais-dev-").TrimEnd('/') + "/api/vst/report-scan");
                    }
                    relayUrls.Add("http://127.0.0.1:3000/api/vst/report-scan");
                    relayUrls.Add("http://localhost:3000/api/vst/report-scan");

                    foreach (string relayUrl in relayUrls) {
                        try {
                            using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 }) {
                                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                                wc.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0 LiveArrangerAudioHost";
                                string resp = wc.UploadString(relayUrl, "POST", jsonPayload);
                                // Any response containing the substring "ok" counts as success,
                                // and the first success stops the loop.
                                if (!string.IsNullOrEmpty(resp) && resp.Contains("ok")) {
                                    ok = true;
                                    reportedScanConfirmed = true;
                                    Log("[SYNC OK] Список из " + plugins.Count + " VST инструментов передан в Live Arranger Studio (" + relayUrl + ")!");
                                    break;
                                }
                            }
                        } catch {}
                    }
                    // curl posts the saved file with -d @file, and only after every WebClient
                    // attempt has failed. With -f, exit code 0 means the server answered with a
                    // non-error status.
                    if (!ok && File.Exists(jsonFile)) {
                        foreach (string relayUrl in relayUrls) {
                            try {
                                ProcessStartInfo psi = new ProcessStartInfo();
                                psi.FileName = "curl.exe";
                                psi.Arguments = "-s -f -X POST -H \"Content-Type: application/json\" -d @\"" + jsonFile + "\" \"" + relayUrl + "\"";
                                psi.CreateNoWindow = true;
                                psi.UseShellExecute = false;
                                using (Process p = Process.Start(psi)) {
                                    // Each curl attempt gets at most 4 seconds. A process still
                                    // running after that is not counted as a success.
                                    if (p != null && p.WaitForExit(4000) && p.ExitCode == 0) {
                                        ok = true;
                                        reportedScanConfirmed = true;
                                        Log("[SYNC OK (CURL)] Список из " + plugins.Count + " VST передан в Live Arranger Studio (" + relayUrl + ")!");
                                        break;
                                    }
                                }
                            } catch {}
                        }
                    }
                    // When every target fails, the outcome is only logged, and the saved file
                    // remains on disk.
                    if (!ok) Log("[INFO] Список сохранён (" + plugins.Count + " VSTi). Live Arranger Studio считает его при обновлении страницы.");
                });
            } catch {}
        }

        /// <summary>
        /// Rebuilds lstPlugins from plugins, keeping items whose name or path contains the search
        /// text, ignoring case. An empty search, or a null txtSearch, shows every item, and the
        /// first item is selected whenever the list is not empty.
        /// </summary>
        private void FilterPluginList()
        {
            lstPlugins.Items.Clear();
            string q = txtSearch != null ? txtSearch.Text.Trim() : "";
            foreach (PluginItem item in plugins) {
                if (string.IsNullOrEmpty(q) || item.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || item.FilePath.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) {
                    lstPlugins.Items.Add(item);
                }
            }
            if (lstPlugins.Items.Count > 0) lstPlugins.SelectedIndex = 0;
        }
    }
}
