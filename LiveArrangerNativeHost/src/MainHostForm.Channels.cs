/*
 * Manages one external VST3 host process per channel key, plus the mixer state that feeds those
 * processes. A recursive directory scan fills the plugin list. OpenVstPlugin resolves a path from
 * that list, launches the host executable and records the process, path, title, launch time and
 * window state in per-channel dictionaries, which GetTargetProcessesForChannel and
 * CloseVstPluginForChannel later prune. Mixer payloads update the audible, volume and pan
 * dictionaries and the master volume. ApplyChannelMixerToProcess turns that state into shared DSP
 * gains and MIDI volume and pan messages on the channel pipe. ProcessMidiBatch parses note
 * strings, drops split-zone and silenced note-ons, and triggers the rest on the channel pipe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;

namespace LiveArrangerNativeHost
{
    public partial class MainHostForm : Form
    {
        /// <summary>
        /// Walks dir depth-first and adds each .vst3 entry whose base name is not yet in seenNames
        /// and that IsVstInstrumentFile accepts. seenNames spans the whole scan, so the first path
        /// found for a name wins. A directory ending in .vst3 is treated as a bundle and not
        /// descended into; any other directory recurses with depth + 1.
        /// </summary>
        private void ScanDirRecursive(string dir, int depth, HashSet<string> seenNames)
        {
            // Depths 0 through 14 are scanned, so at most 15 directory levels are visited.
            if (depth > 14) return;
            string up = dir.ToLowerInvariant();
            // The path is lowercased first, so these substring checks skip the recycle bin, system
            // volume information and the WinSxS store in any letter case.
            if (up.Contains("$recycle.bin") || up.Contains("system volume information") || up.Contains("windows\\winsxs")) return;

            // An exception at this level, such as access denied on GetDirectories, skips both
            // loops for this folder. Nested calls catch their own errors, so one unreadable
            // subfolder does not stop its siblings.
            try
            {
                foreach (string d in Directory.GetDirectories(dir))
                {
                    if (d.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase))
                    {
                        string name = Path.GetFileNameWithoutExtension(d);
                        if (!seenNames.Contains(name) && IsVstInstrumentFile(name, d))
                        {
                            seenNames.Add(name);
                            plugins.Add(new PluginItem { Name = name, FilePath = d, Format = "VST3" });
                        }
                    }
                    else
                    {
                        ScanDirRecursive(d, depth + 1, seenNames);
                    }
                }

                // Loose .vst3 files get the same dedup and filter as bundles. Directories are
                // handled first, so a bundle beats a same-named file in the same folder.
                foreach (string f in Directory.GetFiles(dir))
                {
                    if (f.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase))
                    {
                        string name = Path.GetFileNameWithoutExtension(f);
                        if (!seenNames.Contains(name) && IsVstInstrumentFile(name, f))
                        {
                            seenNames.Add(name);
                            plugins.Add(new PluginItem { Name = name, FilePath = f, Format = "VST3" });
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Combines the channel's stored audible, volume and pan values with masterVolumeState into
        /// two outputs. Float gains go into the shared DSP state, and MIDI CC7 (volume) and CC10
        /// (pan) messages are sent only when they differ from the last values sent for that
        /// channel.
        /// </summary>
        private void ApplyChannelMixerToProcess(Process p, string chKey)
        {
            bool audible = true;
            int vol = 108;
            int pan = 0;

            // Keys with no stored entry get defaults: audible, volume 108 (57 for RIGHT2), and
            // centre pan.
            if (!channelAudibleState.TryGetValue(chKey, out audible))
            {
                audible = true;
            }
            if (!channelVolumeState.TryGetValue(chKey, out vol))
            {
                vol = (chKey == "RIGHT2") ? 57 : 108;
            }
            if (!channelPanState.TryGetValue(chKey, out pan))
            {
                pan = 0;
            }

            // Calculate final
            int clampedPan = Math.Max(-64, Math.Min(63, pan));
            // Example: vol 108 and audible gives 108 / 95 ≈ 1.137, and vol 127 gives ≈ 1.337.
            // Muted or zero volume forces 0.
            float audioFader = (!audible || vol <= 0) ? 0f : Math.Max(0f, Math.Min(2.5f, (float)(vol / 95.0)));
            // Example: pan -64 maps to -1.0, 0 maps to 0, and 63 maps to about 0.984.
            float audioPan = Math.Max(-1f, Math.Min(1f, (float)(clampedPan / 64.0)));
            // Example: master 100 gives a gain of 1.0, and master 127 gives 1.27, under the 1.5
            // cap.
            float audioMaster = Math.Max(0f, Math.Min(1.5f, (float)(masterVolumeState / 100.0)));

            // Direct update of WinVstMidiInjector static shared channel DSP memory dictionary
            WinVstMidiInjector.SharedChannelDspState chDsp = WinVstMidiInjector.GetOrInitChannelDspState(chKey);
            // The old gain is read before it is overwritten, so the change from audible to silent
            // can be detected below.
            bool wasAudible = (chDsp.faderGain > 0.0001f);
            chDsp.faderGain = audioFader;
            chDsp.panOffset = audioPan;
            chDsp.masterGain = audioMaster;
            // The updated state is stored back under chKey before the sync, so the sync sees the
            // new values.
            WinVstMidiInjector.channelDspStates[chKey] = chDsp;
            WinVstMidiInjector.SyncSharedDspToChannelMemory(chKey);

            // On that change to silence, CC 123 (All Notes Off) on MIDI channel 1 stops held
            // notes. It fires once, because the next call sees wasAudible as false.
            if (wasAudible && audioFader <= 0.0001f)
            {
                WinVstMidiInjector.SendMidiToChannelPipe(chKey, new byte[] { 0xB0, 123, 0 });
            }

            // Dispatch MIDI CC instruments fallback
            int vstBaseVol = (int)Math.Round(vol * (masterVolumeState / 100.0));
            // Example: vol 108 with master 100 gives 108, but with master 127 gives round(137.16)
            // = 137, which is clamped to 127. Any audible nonzero level is floored at 1, so only
            // mute or zero volume sends 0.
            int midiVol = (!audible || vstBaseVol <= 0) ? 0 : Math.Max(1, Math.Min(127, vstBaseVol));
            // Shifts signed pan into the MIDI range: -64 becomes 0, centre 0 becomes 64, and 63
            // becomes 127.
            int midiPan = Math.Max(0, Math.Min(127, clampedPan + 64));
            // Builds a control-change status byte from the 1-based CurrentMidiChannel, clamped to
            // 0–15. Channel 1 gives 0xB0 and channel 16 gives 0xBF.
            byte midiStatus = (byte)(0xB0 | Math.Max(0, Math.Min(15, WinMmMidiGrabber.CurrentMidiChannel - 1)));

            // On a miss, TryGetValue overwrites the -1 with 0. So for a channel with no cached
            // entry, a computed value of 0 matches and is not sent.
            int lastVol = -1, lastPan = -1;
            WinVstMidiInjector.lastSentMidiVol.TryGetValue(chKey, out lastVol);
            WinVstMidiInjector.lastSentMidiPan.TryGetValue(chKey, out lastPan);

            // Sending only on change keeps repeated mixer updates from flooding the pipe. Callers
            // remove the cached values when they need a resend.
            if (midiVol != lastVol)
            {
                WinVstMidiInjector.lastSentMidiVol[chKey] = midiVol;
                WinVstMidiInjector.SendMidiToChannelPipe(chKey, new byte[] { midiStatus, 7, (byte)midiVol });
            }
            if (midiPan != lastPan)
            {
                WinVstMidiInjector.lastSentMidiPan[chKey] = midiPan;
                WinVstMidiInjector.SendMidiToChannelPipe(chKey, new byte[] { midiStatus, 10, (byte)midiPan });
            }
        }

        /// <summary>
        /// Parses "KEY=value;KEY=value" pairs, where the value is MASTER=vol or
        /// CHANNEL=audible[:vol[:pan]]. Example: "MASTER=100;RIGHT1=1:90:-10" sets master to 100
        /// and makes RIGHT1 audible with volume 90 and pan -10. Pairs without exactly one '=' are
        /// ignored, and unparsable numbers leave the old value in place.
        /// </summary>
        public void ApplyMixerStatePayload(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return;
            try
            {
                string[] pairs = payload.Split(';');
                foreach (string pair in pairs)
                {
                    string[] kv = pair.Split('=');
                    if (kv.Length == 2)
                    {
                        string key = kv[0].Trim().ToUpperInvariant();
                        if (key == "MASTER")
                        {
                            int vol;
                            if (int.TryParse(kv[1].Trim(), out vol))
                            {
                                // Master is clamped to 0–127 and sent as a fraction, so 127
                                // becomes "MASTER|1.27". The invariant culture keeps '.' as the
                                // decimal separator.
                                masterVolumeState = Math.Max(0, Math.Min(127, vol));
                                
                                // Text proxy update MASTER to renderer
                                string masterCommand = "MASTER|" + (masterVolumeState / 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture);
                                WinVstMidiInjector.SendToStyleSamplerPipe(masterCommand);
                            }
                        }
                        else
                        {
                            string[] chParams = kv[1].Split(':');
                            if (chParams.Length >= 1)
                            {
                                // Any first field other than "0" counts as audible, including an
                                // empty or non-numeric one.
                                bool audible = (chParams[0].Trim() != "0");
                                channelAudibleState[key] = audible;
                                if (chParams.Length >= 2)
                                {
                                    int vol;
                                    // Volume is stored clamped to 0–127, the same range
                                    // ApplyChannelMixerToProcess expects.
                                    if (int.TryParse(chParams[1].Trim(), out vol)) channelVolumeState[key] = Math.Max(0, Math.Min(127, vol));
                                }
                                if (chParams.Length >= 3)
                                {
                                    int pan;
                                    // Pan is stored clamped to -64..63, matching the clamp in
                                    // ApplyChannelMixerToProcess.
                                    if (int.TryParse(chParams[2].Trim(), out pan)) channelPanState[key] = Math.Max(-64, Math.Min(63, pan));
                                }
                            }
                        }
                    }
                }

                // Only RIGHT1 and RIGHT2 are pushed after parsing. Other keys have their state
                // stored but not applied here.
                string[] channelsToApply = new string[] { "RIGHT1", "RIGHT2" };

                foreach (string chKey in channelsToApply)
                {
                    ApplyChannelMixerToProcess(null, chKey);
                }
            }
            catch { }
        }

        /// <summary>
        /// Either toggles the window of the plugin already running on a channel or (re)launches the
        /// host for it. In order: debounce, toggle if it is the same plugin and no state file is
        /// given, otherwise kill the old process, resolve the plugin path, find the host exe, clear
        /// saved files, push the mixer state, start the process and schedule mixer resends.
        /// </summary>
        public void OpenVstPlugin(string fp, string pn, string channelKey, string stateFilePath = "")
        {
            // Defaults to RIGHT1 and uppercases the key so it matches the mixer dictionary keys.
            if (string.IsNullOrEmpty(channelKey)) channelKey = "RIGHT1";
            channelKey = channelKey.ToUpperInvariant();

            // Quick-click debouncer scoped per-channel (not global)
            lock (openPluginLock)
            {
                // A call within 250 ms of this channel's last successful launch is dropped.
                // channelLaunchTimes is written only after a successful start and cleared on
                // close.
                DateTime lastOpen;
                if (channelLaunchTimes.TryGetValue(channelKey, out lastOpen))
                {
                    TimeSpan elapsed = DateTime.UtcNow - lastOpen;
                    if (elapsed.TotalMilliseconds < 250) return;
                }
                lastPluginOpenTime = DateTime.UtcNow;
            }

            try
            {
                string activePath = "";
                channelOpenedPluginPaths.TryGetValue(channelKey, out activePath);

                Process existing;
                if (channelProcesses.TryGetValue(channelKey, out existing) && existing != null)
                {
                    existing.Refresh();
                    // Counts as the same plugin when the base names match case-insensitively. With
                    // no path but a name, any running plugin on the channel counts as the same.
                    bool isSamePlugin = (!string.IsNullOrEmpty(activePath) && !string.IsNullOrEmpty(fp) &&
                        string.Equals(Path.GetFileNameWithoutExtension(activePath), Path.GetFileNameWithoutExtension(fp), StringComparison.OrdinalIgnoreCase)) ||
                        (string.IsNullOrEmpty(fp) && !string.IsNullOrEmpty(pn));

                    if (!existing.HasExited)
                    {
                        // A requested state file always forces a relaunch so the host can load it,
                        // even for the same plugin.
                        if (isSamePlugin && string.IsNullOrEmpty(stateFilePath))
                        {
                            try
                            {
                                IntPtr hwnd = existing.MainWindowHandle;
                                // When there is no main window handle or it is a hidden helper
                                // window, the process's first top-level window is used instead.
                                if (hwnd == IntPtr.Zero || WinVstMidiInjector.IsInternalServiceOrHiddenHelperWindow(hwnd))
                                {
                                    hwnd = IntPtr.Zero;
                                    List<IntPtr> wins = WinVstMidiInjector.FindProcessTopWindows((uint)existing.Id, IntPtr.Zero);
                                    if (wins != null && wins.Count > 0) hwnd = wins[0];
                                }

                                if (hwnd != IntPtr.Zero)
                                {
                                    bool isMinimized = WinVstMidiInjector.IsIconic(hwnd);
                                    bool isVisible = WinVstMidiInjector.IsWindowVisible(hwnd);
                                    bool currentlyShowing = true;
                                    // A channel with no recorded window state is treated as
                                    // showing.
                                    if (!channelWindowShowing.TryGetValue(channelKey, out currentlyShowing)) currentlyShowing = true;

                                    // If the window is recorded as showing, visible and not
                                    // minimized, it is minimized; otherwise it is restored and
                                    // brought forward. Repeated clicks therefore alternate between
                                    // the two.
                                    if (currentlyShowing && isVisible && !isMinimized)
                                    {
                                        WinVstMidiInjector.ShowWindow(hwnd, 6); // SW_MINIMIZE
                                        channelWindowShowing[channelKey] = false;
                                    }
                                    else
                                    {
                                        WinVstMidiInjector.ShowWindow(hwnd, 9); // SW_RESTORE
                                        // Setting HWND_TOPMOST and then HWND_NOTOPMOST with the
                                        // no-size, no-move and show flags raises the window above
                                        // others without leaving it pinned on top.
                                        WinVstMidiInjector.SetWindowPos(hwnd, new IntPtr(-1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0040);
                                        WinVstMidiInjector.SetWindowPos(hwnd, new IntPtr(-2), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0040);
                                        WinVstMidiInjector.BringWindowToTop(hwnd);
                                        WinVstMidiInjector.SetForegroundWindow(hwnd);
                                        channelWindowShowing[channelKey] = true;
                                    }
                                }
                            }
                            catch { }
                            // Returns after a toggle even when no window was found, so a running
                            // same-plugin process is never restarted here.
                            return;
                        }
                    }

                    // Reached for a different plugin, an exited process, or a state-file load. The
                    // old process is killed with up to 200 ms for exit, its entry is dropped and
                    // the channel's MIDI pipe is reset.
                    if (!existing.HasExited)
                    {
                        existing.Kill();
                        existing.WaitForExit(200);
                    }
                    channelProcesses.Remove(channelKey);
                    WinVstMidiInjector.ResetChannelMidiPipe(channelKey);
                }
            }
            catch { }

            string selFp = fp;
            // If fp is empty or missing on disk, picks the first list entry whose name contains pn
            // or is contained in pn, or whose path contains fp's base name. pn is updated to that
            // entry's name.
            if (string.IsNullOrEmpty(selFp) || (!File.Exists(selFp) && !Directory.Exists(selFp)))
            {
                foreach (PluginItem p in plugins)
                {
                    if ((!string.IsNullOrEmpty(pn) && (p.Name.IndexOf(pn, StringComparison.OrdinalIgnoreCase) >= 0 || pn.IndexOf(p.Name, StringComparison.OrdinalIgnoreCase) >= 0)) ||
                        (!string.IsNullOrEmpty(fp) && p.FilePath.IndexOf(Path.GetFileNameWithoutExtension(fp), StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        selFp = p.FilePath;
                        pn = p.Name;
                        break;
                    }
                }
            }

            // As a last resort, falls back to the first scanned plugin. With an empty list and no
            // usable path, nothing is launched.
            if (string.IsNullOrEmpty(selFp) || (!File.Exists(selFp) && !Directory.Exists(selFp)))
            {
                if (plugins.Count > 0)
                {
                    selFp = plugins[0].FilePath;
                    pn = plugins[0].Name;
                }
            }

            if (string.IsNullOrEmpty(selFp)) return;

            string qt = '"'.ToString();
            // The host exe is searched in the app base directory, then appDir, then a build output
            // folder; the first existing file wins. If none is found, the method returns even
            // though any old process was already killed.
            string[] searchPaths = new string[] {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LiveArrangerVstHost.exe"),
                Path.Combine(appDir, "LiveArrangerVstHost.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native", "LiveArrangerVstHost", "build", "bin", "Release", "LiveArrangerVstHost.exe")
            };
            string vstHostPath = "";
            foreach (string sp in searchPaths)
            {
                if (File.Exists(sp)) { vstHostPath = sp; break; }
            }
            if (string.IsNullOrEmpty(vstHostPath)) return;

            try
            {
                // Without a state file, this channel's saved preset and state files are deleted so
                // the new plugin starts fresh. The extractor cache is invalidated in either case.
                string presetFile = Path.Combine(appDir, "vst_live_preset_" + channelKey + ".txt");
                string stateFile = Path.Combine(appDir, "vst_live_state_" + channelKey + ".bin");
                try {
                    if (string.IsNullOrEmpty(stateFilePath)) {
                        if (File.Exists(presetFile)) File.Delete(presetFile);
                        if (File.Exists(stateFile)) File.Delete(stateFile);
                    }
                    VstPresetExtractor.InvalidateCache(stateFile);
                } catch { }
            }
            catch { }

            // Clear cached MIDI CC values on reload so the mixer state is resent
            WinVstMidiInjector.lastSentMidiVol.Remove(channelKey);
            WinVstMidiInjector.lastSentMidiPan.Remove(channelKey);
            ApplyChannelMixerToProcess(null, channelKey);

            WinVstMidiInjector.SyncSharedDspToChannelMemory(channelKey);

            try
            {
                // Example arguments: --plugin "path.vst3" --channel "RIGHT1" --show-gui. Quotes
                // and backslashes are stripped from the channel key, and --state-file is added
                // only when that file exists.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = vstHostPath,
                    Arguments = "--plugin " + qt + selFp + qt + " --channel " + qt + channelKey.Replace(qt, "").Replace("\\", "") + qt + ((!string.IsNullOrEmpty(stateFilePath) && File.Exists(stateFilePath)) ? " --state-file " + qt + stateFilePath + qt : "") + " --show-gui",
                    WorkingDirectory = Path.GetDirectoryName(vstHostPath),
                    UseShellExecute = false
                };

                Process proc = Process.Start(psi);
                if (proc != null)
                {
                    // Recording the launch time here arms the 250 ms debounce for this channel.
                    channelProcesses[channelKey] = proc;
                    channelOpenedPluginPaths[channelKey] = selFp;
                    channelOpenedPluginTitles[channelKey] = pn;
                    channelLaunchTimes[channelKey] = DateTime.UtcNow;
                    channelWindowShowing[channelKey] = true;
                    // Capture the channel key in a local variable for the closure
                    string capturedCh = channelKey;
                    // In the background, clears the cache and reapplies the mixer four times at
                    // 220 ms intervals, about 0.9 s in all. This resends volume and pan while the
                    // new host starts up.
                    ThreadPool.QueueUserWorkItem((param) => {
                        for (int retry = 0; retry < 4; retry++) {
                            Thread.Sleep(220);
                            WinVstMidiInjector.lastSentMidiVol.Remove(capturedCh);
                            WinVstMidiInjector.lastSentMidiPan.Remove(capturedCh);
                            ApplyChannelMixerToProcess(null, capturedCh);
                            WinVstMidiInjector.SyncSharedDspToChannelMemory(capturedCh);
                        }
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// For a named channel, returns its running process or an empty list, and drops the stale
        /// entries if it has exited. For a null, empty or "ALL" key, returns every running process
        /// once and prunes exited entries.
        /// </summary>
        private List<Process> GetTargetProcessesForChannel(string channelKey)
        {
            List<Process> list = new List<Process>();
            if (!string.IsNullOrEmpty(channelKey) && !channelKey.Equals("ALL", StringComparison.OrdinalIgnoreCase))
            {
                Process p;
                if (channelProcesses.TryGetValue(channelKey, out p) && p != null)
                {
                    // If Refresh or HasExited throws, execution falls through and the channel's
                    // entries are removed as if the process had exited.
                    try { p.Refresh(); if (!p.HasExited) { list.Add(p); return list; } } catch { }
                    channelProcesses.Remove(channelKey);
                    channelOpenedPluginPaths.Remove(channelKey);
                    channelOpenedPluginTitles.Remove(channelKey);
                }
                return list;
            }

            // Loops over a copy so entries can be removed from channelProcesses during the loop.
            foreach (KeyValuePair<string, Process> kvp in new List<KeyValuePair<string, Process>>(channelProcesses))
            {
                try
                {
                    if (kvp.Value != null)
                    {
                        kvp.Value.Refresh();
                        if (!kvp.Value.HasExited && !list.Contains(kvp.Value)) list.Add(kvp.Value);
                        else if (kvp.Value.HasExited) { channelProcesses.Remove(kvp.Key); channelOpenedPluginPaths.Remove(kvp.Key); channelOpenedPluginTitles.Remove(kvp.Key); }
                    }
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// Parses comma-separated "note:channel:velocity[:CHANNELKEY]" entries. Example:
        /// "60:0:100:RIGHT1,60:0:0" sends a note-on to RIGHT1 and a note-off to ALL. Entries with
        /// fewer than three fields are skipped, and a field that fails to parse becomes 0.
        /// </summary>
        public void ProcessMidiBatch(string notesBatch)
        {
            if (string.IsNullOrEmpty(notesBatch)) return;

            string[] notesArr = notesBatch.Split(',');
            int injectedCount = 0;

            foreach (string noteStr in notesArr)
            {
                string[] p = noteStr.Split(':');
                if (p.Length >= 3)
                {
                    int midi = 60, ch = 0, velocity = 100;
                    int.TryParse(p[0], out midi);
                    int.TryParse(p[1], out ch);
                    int.TryParse(p[2], out velocity);

                    // [SPLIT CHORD FILTER]
                    if (velocity > 0 && WinMmMidiGrabber.SplitFilterEnabled && midi <= WinMmMidiGrabber.CurrentSplitMidi)
                    {
                        // While the split filter is on, note-ons at or below the split point are
                        // dropped. Note-offs still pass, so notes that are already held get
                        // released.
                        continue;
                    }

                    // Route notes by the payload channel, ALL when absent
                    string targetKey = (p.Length >= 4) ? p[3].Trim().ToUpperInvariant() : "ALL";

                    // [SOLO / MUTE GUARD]
                    bool audible = true;
                    // The mute guard applies only to note-ons for a named channel; note-offs and
                    // ALL always pass.
                    if (velocity > 0 && !targetKey.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                    {
                        if (channelAudibleState.TryGetValue(targetKey, out audible) && !audible)
                        {
                            continue;
                        }
                        WinVstMidiInjector.SharedChannelDspState chCheck = WinVstMidiInjector.GetOrInitChannelDspState(targetKey);
                        // Also drops note-ons when the channel's shared fader gain is effectively
                        // zero, for example at volume 0.
                        if (chCheck.faderGain <= 0.0001f)
                        {
                            continue;
                        }
                    }

                    // Called for its side effect of pruning exited processes from the channel
                    // dictionaries.
                    GetTargetProcessesForChannel(targetKey);

                    // Send the note directly to the channel pipe
                    int accepted = WinVstMidiInjector.TriggerNoteOnChannelPipe(targetKey, midi, ch, velocity, out string injectLog);
                    injectedCount += accepted;
                }
            }
        }

        /// <summary>
        /// Binds a listener on loopback port 18881 only. If binding fails, the error is logged and
        /// startup continues.
        /// </summary>
        private void StartLocalHttpServer()
        {
            try
            {
                tcpListener = new TcpListener(IPAddress.Parse("127.0.0.1"), 18881);
                tcpListener.Start();
                Log("[HTTP] Native C# Loopback Server listening on http://127.0.0.1:18881");
            }
            catch (Exception ex) { Log("[WARN] Port 18881 busy: " + ex.Message); }
        }

        /// <summary>
        /// Kills the channel's host process, clears all of its dictionary entries, resets its MIDI
        /// pipe and deletes its saved preset and state files. Removing the launch time means the
        /// next open is not debounced. The key is not uppercased here, so it must match the
        /// uppercase keys stored by OpenVstPlugin.
        /// </summary>
        public void CloseVstPluginForChannel(string channelKey)
        {
            if (string.IsNullOrEmpty(channelKey)) channelKey = "RIGHT1";
            channelOpenedPluginPaths.Remove(channelKey);
            channelOpenedPluginTitles.Remove(channelKey);
            try
            {
                Process p;
                if (channelProcesses.TryGetValue(channelKey, out p) && p != null)
                {
                    try { p.Refresh(); if(!p.HasExited) { p.Kill(); p.WaitForExit(200); } } catch { }
                }
            }
            catch { }
            channelProcesses.Remove(channelKey);
            channelLaunchTimes.Remove(channelKey);
            // The pipe is reset even when no process was recorded, so a later launch starts with a
            // fresh pipe.
            WinVstMidiInjector.ResetChannelMidiPipe(channelKey);
            try
            {
                string f1 = Path.Combine(appDir, "vst_live_preset_" + channelKey + ".txt");
                string f2 = Path.Combine(appDir, "vst_live_state_" + channelKey + ".bin");
                if (File.Exists(f1)) File.Delete(f1);
                if (File.Exists(f2)) File.Delete(f2);
                // Invalidates the extractor cache for the deleted state file so stale preset data
                // is not served.
                VstPresetExtractor.InvalidateCache(f2);
            }
            catch { }
            Log("[CLOSE] Безопасно закрыт плагин только на канале " + channelKey + " (другие каналы продолжают работать).");
        }
    }
}
