/*
 * Keeps the host's audio and MIDI settings (wave-out device, sample rate, buffer size, MIDI input,
 * MIDI channel, keyboard split) and the VST scan folders in fields. It writes them to a key=value
 * text file and mirrors them into per-instance Settings keys in the current user's registry.
 * LoadPersistentAudioMidiConfig fills the fields from the file, and PopulateAudioAndMidiSelectors
 * pushes them into the form's combo boxes. The folder and settings dialogs edit the fields and
 * then save them. When device choices change, the registry is rewritten first, then each running
 * plugin host process is killed and reopened on the same channel. SyncFromPluginRegistryIfChanged
 * works the other way, adopting devices picked in a plugin window's own menu.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;



namespace LiveArrangerNativeHost
{
    public partial class MainHostForm : Form
    {
        /// <summary>
        /// Makes sure every top-level window of every live channel process carries the custom
        /// settings menu, e.g. after settings change or a host restarts.
        /// </summary>
        private void RefreshAllOpenPluginFrameMenus()
        {
            // Iterates a copy of the dictionary, so channels added or removed during the loop
            // cannot break the enumerator.
            foreach (var kvp in new List<KeyValuePair<string, Process>>(channelProcesses))
            {
                // A failure on one process, such as it exiting between the check and the window
                // lookup, is swallowed so the remaining channels are still processed.
                try
                {
                    if (kvp.Value != null && !kvp.Value.HasExited)
                    {
                        // The process id is passed unchecked as a uint together with the main
                        // window handle; each returned handle is treated as a plugin frame.
                        var topWindows = WinVstMidiInjector.FindProcessTopWindows(unchecked((uint)kvp.Value.Id), kvp.Value.MainWindowHandle);
                        foreach (IntPtr hPluginFrame in topWindows)
                        {
                            WinVstMidiInjector.EnsureCustomSettingsMenuInPluginFrame(hPluginFrame);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds the fallback scan list used by the "standard" and default-folder buttons in the
        /// folder dialog.
        /// </summary>
        private static List<string> GetDefaultVstDirs()
        {
            List<string> list = new List<string>();
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // This Program Files path is added even when the folder does not exist, so callers
            // that need an existing folder must check it themselves.
            string vst3 = Path.Combine(pf, "Common Files", "VST3");
            if (!list.Contains(vst3)) list.Add(vst3);

            // The per-user path is only added when it exists on disk.
            string altVst3 = Path.Combine(local, "Programs", "Common", "VST3");
            if (Directory.Exists(altVst3) && !list.Contains(altVst3)) list.Add(altVst3);

            return list;
        }

        /// <summary>
        /// Modal editor for vstDirs: all edits go to the list box, and vstDirs is replaced, saved
        /// and rescanned only when the dialog closes with OK.
        /// </summary>
        private void ShowManageFoldersDialog()
        {
            // The form and its controls are disposed when the using block ends, so the list box is
            // read back inside it.
            using (Form f = new Form())
            {
                f.Text = "Папки сканирования VST Инструментов (.vst3 / .dll)";
                f.Size = new Size(700, 560);
                f.StartPosition = FormStartPosition.CenterParent;
                f.BackColor = Color.FromArgb(14, 18, 26);
                f.ForeColor = Color.White;
                f.Font = new Font("Segoe UI", 9.0f);
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.AllowDrop = true;

                Label lblInfo = new Label { Text = "Список папок для поиска VST3 и VST2 инструментов (перетащите папки или вставьте список):", Location = new Point(14, 10), AutoSize = true, Font = new Font("Segoe UI", 9.0f, FontStyle.Bold), ForeColor = Color.FromArgb(160, 220, 255) };

                // The list starts as a copy of the current vstDirs; duplicate checks below use the
                // list box's Equals-based Contains, so paths differing only in letter case are
                // both kept.
                ListBox lb = new ListBox { Location = new Point(14, 34), Size = new Size(656, 210), BackColor = Color.FromArgb(10, 13, 20), ForeColor = Color.FromArgb(220, 235, 255), Font = new Font("Consolas", 9.0f), BorderStyle = BorderStyle.FixedSingle, AllowDrop = true };
                foreach (string d in vstDirs) lb.Items.Add(d);

                // Accepts a drag only when it carries file-system paths; other data leaves the
                // effect at None, so no drop fires.
                DragEventHandler dragEnter = (s, ea) =>
                {
                    if (ea.Data.GetDataPresent(DataFormats.FileDrop)) ea.Effect = DragDropEffects.Copy;
                };
                // Dropped folders are added as-is, and a dropped file adds its containing folder.
                // Paths that exist as neither are ignored.
                DragEventHandler dragDrop = (s, ea) =>
                {
                    string[] files = (string[])ea.Data.GetData(DataFormats.FileDrop);
                    if (files != null && files.Length > 0)
                    {
                        foreach (var fi in files)
                        {
                            string trimmed = fi.Trim();
                            if (Directory.Exists(trimmed))
                            {
                                if (!lb.Items.Contains(trimmed)) lb.Items.Add(trimmed);
                            }
                            else if (File.Exists(trimmed))
                            {
                                string dirOfFile = Path.GetDirectoryName(trimmed);
                                if (!string.IsNullOrEmpty(dirOfFile) && !lb.Items.Contains(dirOfFile)) lb.Items.Add(dirOfFile);
                            }
                        }
                    }
                };
                // The same handlers are attached to both the form and the list box, so drops work
                // over the list and over the empty form area.
                f.DragEnter += dragEnter;
                f.DragDrop += dragDrop;
                lb.DragEnter += dragEnter;
                lb.DragDrop += dragDrop;

                Label lblManual = new Label { Text = "Вставьте пути к папкам (каждый с новой строки, можно несколько сразу):", Location = new Point(14, 250), AutoSize = true, Font = new Font("Segoe UI", 8.0f), ForeColor = Color.FromArgb(170, 190, 220) };
                TextBox txtManual = new TextBox { Location = new Point(14, 270), Size = new Size(490, 68), Multiline = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(8, 10, 16), ForeColor = Color.White, Font = new Font("Consolas", 9.0f) };

                Button btnAddText = new Button { Text = "+ ДОБАВИТЬ СПИСКОМ", Location = new Point(512, 270), Size = new Size(158, 68), BackColor = Color.FromArgb(25, 95, 140), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.0f, FontStyle.Bold) };
                // Pasted text is split on CR and LF with blank lines dropped, and each line is
                // trimmed of spaces and surrounding quotes. For example,
                // "\"D:\\VST\"\r\n\r\nE:\\Plugins" adds D:\VST and E:\Plugins.
                btnAddText.Click += (s, e) =>
                {
                    string text = txtManual.Text;
                    if (!string.IsNullOrEmpty(text))
                    {
                        // Paths are not checked for existence here, unlike drag-and-drop.
                        string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        int added = 0;
                        foreach (var raw in lines)
                        {
                            string pth = raw.Trim().Trim('"', '\'');
                            if (!string.IsNullOrEmpty(pth) && !lb.Items.Contains(pth)) { lb.Items.Add(pth); added++; }
                        }
                        // The text box is cleared only when at least one new path was added, so
                        // input that held only duplicates stays visible.
                        if (added > 0) txtManual.Clear();
                    }
                };

                Button btnBrowse = new Button { Text = "+ ВЫБРАТЬ ПАПКУ...", Location = new Point(14, 348), Size = new Size(160, 32), BackColor = Color.FromArgb(20, 120, 85), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
                btnBrowse.Click += (s, e) =>
                {
                    using (FolderBrowserDialog fbd = new FolderBrowserDialog())
                    {
                        fbd.Description = "Выберите папку с VST3 или VST2 плагинами (например D:\\Audio\\VST)";
                        // An OK result with an empty path is ignored.
                        if (fbd.ShowDialog(f) == DialogResult.OK && !string.IsNullOrEmpty(fbd.SelectedPath))
                        {
                            string p = fbd.SelectedPath.Trim();
                            if (!lb.Items.Contains(p)) lb.Items.Add(p);
                        }
                    }
                };

                Button btnScanAll = new Button { Text = "+ ВСЕ ДИСКИ (C, D, E...)", Location = new Point(180, 348), Size = new Size(170, 32), BackColor = Color.FromArgb(35, 80, 120), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
                // Adds only those default folders that exist and are not already listed.
                btnScanAll.Click += (s, e) =>
                {
                    var defaults = GetDefaultVstDirs();
                    foreach (var df in defaults)
                    {
                        if (Directory.Exists(df) && !lb.Items.Contains(df)) lb.Items.Add(df);
                    }
                };

                Button btnRem = new Button { Text = "- УДАЛИТЬ", Location = new Point(356, 348), Size = new Size(100, 32), BackColor = Color.FromArgb(120, 30, 45), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
                // Removes only the single selected entry; nothing happens when no item is
                // selected.
                btnRem.Click += (s, e) => { if (lb.SelectedIndex >= 0) lb.Items.RemoveAt(lb.SelectedIndex); };

                Button btnClear = new Button { Text = "ОЧИСТИТЬ", Location = new Point(462, 348), Size = new Size(95, 32), BackColor = Color.FromArgb(70, 30, 35), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f) };
                btnClear.Click += (s, e) => lb.Items.Clear();

                Button btnDef = new Button { Text = "СТАНДАРТ", Location = new Point(563, 348), Size = new Size(107, 32), BackColor = Color.FromArgb(35, 45, 65), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f) };
                // Replaces the whole list with the defaults without checking they exist, unlike
                // the button above.
                btnDef.Click += (s, e) =>
                {
                    lb.Items.Clear();
                    foreach (var df in GetDefaultVstDirs()) lb.Items.Add(df);
                };

                // Setting DialogResult makes this button close the dialog with OK, which triggers
                // the save branch below.
                Button btnSave = new Button { Text = "✓ СОХРАНИТЬ ПАПКИ И СКАНИРОВАТЬ VST ИНСТРУМЕНТЫ", Location = new Point(14, 396), Size = new Size(656, 44), BackColor = Color.FromArgb(78, 48, 180), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10.0f, FontStyle.Bold), DialogResult = DialogResult.OK };

                f.Controls.Add(lblInfo);
                f.Controls.Add(lb);
                f.Controls.Add(lblManual);
                f.Controls.Add(txtManual);
                f.Controls.Add(btnAddText);
                f.Controls.Add(btnBrowse);
                f.Controls.Add(btnScanAll);
                f.Controls.Add(btnRem);
                f.Controls.Add(btnClear);
                f.Controls.Add(btnDef);
                f.Controls.Add(btnSave);

                // Cancel or closing the window leaves vstDirs untouched.
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // vstDirs is rebuilt from the list in display order, trimmed and
                    // de-duplicated, before it is persisted and a forced rescan runs.
                    vstDirs.Clear();
                    foreach (var it in lb.Items)
                    {
                        string s = it.ToString().Trim();
                        if (!string.IsNullOrEmpty(s) && !vstDirs.Contains(s)) vstDirs.Add(s);
                    }
                    SavePersistentAudioMidiConfig();
                    Log("[FOLDERS] Сохранено " + vstDirs.Count + " папок сканирования VST.");
                    ScanVstFolders(true);
                }
            }
        }

        /// <summary>
        /// Opens the audio/MIDI settings dialog, applying each save through a callback while it
        /// stays open. isSettingsDialogOpen prevents a second dialog from opening while one is
        /// shown.
        /// </summary>
        private void OpenPluginSettingsDialogModal()
        {
            if (isSettingsDialogOpen) return;
            isSettingsDialogOpen = true;
            try
            {
                // The first process returned for "ALL" is handed to the dialog; it is null when no
                // plugin host is running.
                var procs = GetTargetProcessesForChannel("ALL");
                var mainProc = procs.Count > 0 ? procs[0] : null;

                // Snapshot of the device values at open time, used to decide whether a save needs
                // the running hosts reloaded.
                string prevWave = savedWaveOutDevice;
                string prevMidi = savedMidiInDevice;
                int prevSr = savedSampleRate;
                int prevBuf = savedBufferSize;

                using (var dlg = new PluginMidiAudioSettingsDialog(
                    savedWaveOutDevice, savedMidiInDevice, savedSampleRate, savedBufferSize,
                    WinMmMidiGrabber.CurrentSplitMidi, WinMmMidiGrabber.SplitFilterEnabled,
                    WinMmMidiGrabber.CurrentMidiChannel, mainProc))
                {
                    // The dialog may invoke this callback more than once. Each call applies the
                    // selections to the fields and to WinMmMidiGrabber, persists them, refreshes
                    // the main selectors, rewrites the registry and reopens MIDI input.
                    Action saveCallback = () =>
                    {
                        // Only device, sample rate or buffer changes force a host reload; split
                        // and channel edits are applied through the hooks and grabber without
                        // restarting processes.
                        bool needsReload = (dlg.SelectedMidiIn != prevMidi || dlg.SelectedWaveOut != prevWave || dlg.SelectedSampleRate != prevSr || dlg.SelectedBufferSize != prevBuf);

                        savedMidiInDevice = dlg.SelectedMidiIn;
                        savedWaveOutDevice = dlg.SelectedWaveOut;
                        savedSampleRate = dlg.SelectedSampleRate;
                        savedBufferSize = dlg.SelectedBufferSize;
                        WinMmMidiGrabber.SplitFilterEnabled = dlg.SelectedSplitEnabled;
                        WinMmMidiGrabber.CurrentSplitMidi = dlg.SelectedSplitMidi;
                        WinMmMidiGrabber.CurrentMidiChannel = dlg.SelectedMidiChannel;
                        WinMmMidiGrabber.SelectedHardwareMidiInFilter = savedMidiInDevice;
                        // Pushes the new split state to the existing hooks so the change takes
                        // effect without reopening plugins.
                        WinVstMidiInjector.UpdateAllSplitHooks(WinMmMidiGrabber.SplitFilterEnabled, WinMmMidiGrabber.CurrentSplitMidi);

                        SavePersistentAudioMidiConfig();
                        PopulateAudioAndMidiSelectors();

                        // The registry rewrite and MIDI input reopen happen on every save, even
                        // when no reload follows.
                        DisableSaviDirectHardwareMidi();
                        WinMmMidiGrabber.OpenRightHandHardwareMidiInput();

                        RefreshAllOpenPluginFrameMenus();

                        // The snapshot is advanced before reloading, so a second save with the
                        // same values does not kill and reopen the hosts again.
                        if (needsReload)
                        {
                            prevMidi = savedMidiInDevice;
                            prevWave = savedWaveOutDevice;
                            prevSr = savedSampleRate;
                            prevBuf = savedBufferSize;
                            ApplyAndReloadOpenVstAudio();
                        }
                        Log("[SAVED] Сохранены настройки: Сплит=" + (WinMmMidiGrabber.SplitFilterEnabled ? "ВКЛ (Левая <= " + WinMmMidiGrabber.CurrentSplitMidi + " " + WinMmMidiGrabber.FormatNoteName(WinMmMidiGrabber.CurrentSplitMidi) + " БЛОК)" : "ВЫКЛ") + ", MIDI=(" + savedMidiInDevice + "), Audio=(" + savedWaveOutDevice + ")");
                    };

                    dlg.OnSaveCallback = saveCallback;

                    // A Retry result asks for the plugin's own MIDI and/or Wave menu commands,
                    // sent to the first running host found at that point.
                    if (dlg.ShowDialog(this) == DialogResult.Retry)
                    {
                        var vstProcs = GetTargetProcessesForChannel("ALL");
                        if (vstProcs.Count > 0)
                        {
                            if (dlg.OpenNativeSaviMidiDialog) WinVstMidiInjector.InvokeMenuCommandByKeyword(vstProcs[0], "MIDI");
                            if (dlg.OpenNativeSaviWaveDialog) WinVstMidiInjector.InvokeMenuCommandByKeyword(vstProcs[0], "Wave");
                        }
                    }
                }
            }
            finally
            {
                // Cleared in finally so an exception inside the dialog cannot leave further
                // settings dialogs blocked.
                isSettingsDialogOpen = false;
            }
        }

        /// <summary>
        /// Moves every top-level window of each live channel process to the centre of the primary
        /// screen's working area.
        /// </summary>
        private void CenterAllOpenVstWindows()
        {
            try
            {
                var screenW = Screen.PrimaryScreen.WorkingArea.Width;
                var screenH = Screen.PrimaryScreen.WorkingArea.Height;
                foreach (KeyValuePair<string, Process> kvp in channelProcesses)
                {
                    if (kvp.Value != null && !kvp.Value.HasExited)
                    {
                        var topWindows = WinVstMidiInjector.FindProcessTopWindows(unchecked((uint)kvp.Value.Id), kvp.Value.MainWindowHandle);
                        foreach (IntPtr hTop in topWindows)
                        {
                            WinVstMidiInjector.RECT rc;
                            if (WinVstMidiInjector.GetWindowRect(hTop, out rc))
                            {
                                // Centring example: working width 1920 and window width 800 give x
                                // = (1920-800)/2 = 560. A window wider than the screen would get a
                                // negative x, which is raised to 20, and y never goes below 40.
                                int w = rc.Right - rc.Left;
                                int h = rc.Bottom - rc.Top;
                                int posX = Math.Max(20, (screenW - w) / 2);
                                int posY = Math.Max(40, (screenH - h) / 2);
                                // SWP_NOSIZE, SWP_NOZORDER and SWP_NOACTIVATE: only the position
                                // changes, so the zero width and height are ignored and focus is
                                // not taken.
                                WinVstMidiInjector.SetWindowPos(hTop, IntPtr.Zero, posX, posY, 0, 0, 0x0001 | 0x0004 | 0x0010);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the registry and reopens MIDI input, then restarts each channel whose process
        /// is still alive, using its last opened plugin path.
        /// </summary>
        private void ApplyAndReloadOpenVstAudio()
        {
            // The registry is updated before any process is killed, so the values are already
            // written when the hosts are reopened.
            DisableSaviDirectHardwareMidi();
            WinMmMidiGrabber.OpenRightHandHardwareMidiInput();
            Log("[AUDIO & MIDI SAVED] Applied Audio=(" + savedWaveOutDevice + ") & MIDI In=(" + savedMidiInDevice + "), Split <= " + WinMmMidiGrabber.CurrentSplitMidi + " blocked from VST");

            // Iterates a copy of the keys because the loop removes entries from channelProcesses
            // and reopening can change the channel dictionaries.
            List<string> chanKeys = new List<string>(channelOpenedPluginPaths.Keys);
            foreach (string chKey in chanKeys)
            {
                Process p;
                if (channelProcesses.TryGetValue(chKey, out p) && p != null && !p.HasExited)
                {
                    string pPath = channelOpenedPluginPaths[chKey];
                    // Waits at most 250 ms for the kill; errors are swallowed so the channel is
                    // still removed and reopened.
                    try { p.Kill(); p.WaitForExit(250); } catch { }
                    channelProcesses.Remove(chKey);
                    // Reopens under the same channel key with the file name (without extension) as
                    // display name; channels whose process had already exited are not reopened.
                    OpenVstPlugin(pPath, Path.GetFileNameWithoutExtension(pPath), chKey, "");
                }
            }
        }

        /// <summary>
        /// Reads the config file line by line, matching case-sensitive prefixes; unknown lines are
        /// skipped and a missing file leaves the fields at their current values.
        /// </summary>
        private void LoadPersistentAudioMidiConfig()
        {
            try
            {
                if (File.Exists(configFilePath))
                {
                    string[] lines = File.ReadAllLines(configFilePath, Encoding.UTF8);
                    foreach (string l in lines)
                    {
                        // Each Substring offset equals its prefix length (e.g. "WAVEOUT=" is 8).
                        // MIDICH is clamped to 1..16 and SPLIT to 24..96, so SPLIT=120 becomes 96.
                        // An unparsable MIDICH or SPLIT leaves the current value. SPLIT_ENABLED
                        // counts as off only for "0" or "false".
                        if (l.StartsWith("WAVEOUT=")) savedWaveOutDevice = WinMmMidiGrabber.NormalizeWaveOutDeviceName(l.Substring(8).Trim());
                        else if (l.StartsWith("SAMPLERATE=")) int.TryParse(l.Substring(11).Trim(), out savedSampleRate);
                        else if (l.StartsWith("BUFFERSIZE=")) int.TryParse(l.Substring(11).Trim(), out savedBufferSize);
                        else if (l.StartsWith("MIDIIN=")) { savedMidiInDevice = l.Substring(7).Trim(); WinMmMidiGrabber.SelectedHardwareMidiInFilter = savedMidiInDevice; }
                        else if (l.StartsWith("MIDICH=")) { int v = 1; if (int.TryParse(l.Substring(7).Trim(), out v)) WinMmMidiGrabber.CurrentMidiChannel = Math.Max(1, Math.Min(16, v)); }
                        else if (l.StartsWith("SPLIT=")) { int v = 54; if (int.TryParse(l.Substring(6).Trim(), out v)) WinMmMidiGrabber.CurrentSplitMidi = Math.Max(24, Math.Min(96, v)); }
                        else if (l.StartsWith("SPLIT_ENABLED=")) { string v = l.Substring(14).Trim(); WinMmMidiGrabber.SplitFilterEnabled = (v != "0" && !v.Equals("false", StringComparison.OrdinalIgnoreCase)); }
                        else if (l.StartsWith("VST_DIRS="))
                        {
                            string v = l.Substring(9).Trim();
                            // An empty VST_DIRS line keeps the existing folder list instead of
                            // clearing it.
                            if (!string.IsNullOrEmpty(v))
                            {
                                vstDirs.Clear();
                                // Folders are stored ';'-separated; entries are trimmed and empty
                                // or duplicate ones are dropped.
                                foreach (var s in v.Split(';'))
                                {
                                    string t = s.Trim();
                                    if (!string.IsNullOrEmpty(t) && !vstDirs.Contains(t)) vstDirs.Add(t);
                                }
                            }
                        }
                    }
                }
                // Normalizes the wave-out name even when no file was read, so later comparisons
                // use the same form as the device list.
                savedWaveOutDevice = WinMmMidiGrabber.NormalizeWaveOutDeviceName(savedWaveOutDevice);
            }
            catch { }
        }

        /// <summary>
        /// Writes the whole file in the same key=value format the loader reads, replacing any
        /// previous content; write errors are swallowed, so a failed save keeps the old file.
        /// </summary>
        private void SavePersistentAudioMidiConfig()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("WAVEOUT=" + (savedWaveOutDevice ?? ""));
                sb.AppendLine("SAMPLERATE=" + savedSampleRate);
                sb.AppendLine("BUFFERSIZE=" + savedBufferSize);
                sb.AppendLine("MIDIIN=" + (savedMidiInDevice ?? ""));
                sb.AppendLine("MIDICH=" + WinMmMidiGrabber.CurrentMidiChannel);
                sb.AppendLine("SPLIT=" + WinMmMidiGrabber.CurrentSplitMidi);
                sb.AppendLine("SPLIT_ENABLED=" + (WinMmMidiGrabber.SplitFilterEnabled ? "1" : "0"));
                // Folders are joined with ';', matching the split in
                // LoadPersistentAudioMidiConfig.
                sb.AppendLine("VST_DIRS=" + string.Join(";", vstDirs.ToArray()));
                File.WriteAllText(configFilePath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Fills the main form's device combo boxes from the live device lists and selects the
        /// saved values. When a saved device is missing, it falls back to the first entry and
        /// stores that back into the field.
        /// </summary>
        private void PopulateAudioAndMidiSelectors()
        {
            // Raised while the combo boxes are refilled and selected programmatically.
            isPopulatingSelectors = true;
            try
            {
                var audioDevs = WinMmMidiGrabber.GetAllAudioOutputDevices();
                savedWaveOutDevice = WinMmMidiGrabber.NormalizeWaveOutDeviceName(savedWaveOutDevice);
                // An empty saved wave-out takes the first available output device.
                if (string.IsNullOrEmpty(savedWaveOutDevice) && audioDevs.Count > 0) savedWaveOutDevice = audioDevs[0];

                cmbWaveOut.Items.Clear();
                foreach (var d in audioDevs) cmbWaveOut.Items.Add(d);
                if (!string.IsNullOrEmpty(savedWaveOutDevice) && cmbWaveOut.Items.Contains(savedWaveOutDevice)) { cmbWaveOut.SelectedItem = savedWaveOutDevice; }
                else if (cmbWaveOut.Items.Count > 0) { cmbWaveOut.SelectedIndex = 0; savedWaveOutDevice = cmbWaveOut.SelectedItem.ToString(); }

                // Sample rate and buffer size are matched by their decimal text against the
                // existing items; otherwise fixed indexes are selected.
                string srStr = savedSampleRate.ToString();
                if (cmbSampleRate.Items.Contains(srStr)) cmbSampleRate.SelectedItem = srStr;
                else cmbSampleRate.SelectedIndex = 0;

                string buf = savedBufferSize.ToString();
                if (cmbBufferSize.Items.Contains(buf)) cmbBufferSize.SelectedItem = buf;
                else cmbBufferSize.SelectedIndex = 2;

                var midiDevs = WinMmMidiGrabber.GetMidiInDeviceNames();
                using (RegistryKey rootKeyTmp = Registry.CurrentUser.OpenSubKey("Software\\Seib", false))
                {
                    // When no specific MIDI input is saved (empty or "ALL"), it first tries a
                    // value already stored in the plugin-host registry, then falls back to the
                    // first MIDI input device.
                    if (rootKeyTmp != null && (string.IsNullOrEmpty(savedMidiInDevice) || savedMidiInDevice.Equals("ALL", StringComparison.OrdinalIgnoreCase)))
                    {
                        string foundMidiInStr = FindExistingMidiInString(rootKeyTmp);
                        if (!string.IsNullOrEmpty(foundMidiInStr)) savedMidiInDevice = foundMidiInStr;
                    }
                }
                if (string.IsNullOrEmpty(savedMidiInDevice) || savedMidiInDevice.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                {
                    if (midiDevs.Count > 0) savedMidiInDevice = midiDevs[0];
                }
                cmbMidiIn.Items.Clear();
                foreach (var d in midiDevs) cmbMidiIn.Items.Add(d);
                if (!string.IsNullOrEmpty(savedMidiInDevice) && cmbMidiIn.Items.Contains(savedMidiInDevice)) { cmbMidiIn.SelectedItem = savedMidiInDevice; }
                else if (cmbMidiIn.Items.Count > 0) { cmbMidiIn.SelectedIndex = 0; savedMidiInDevice = cmbMidiIn.SelectedItem.ToString(); }
                // The grabber's hardware filter is kept equal to the device that ended up
                // selected.
                WinMmMidiGrabber.SelectedHardwareMidiInFilter = savedMidiInDevice;

                // Selects the split item whose text starts with the split number and a space, e.g.
                // 54 matches an item beginning "54 " but not "540".
                for (int i = 0; i < cmbSplitMidi.Items.Count; i++)
                {
                    if (cmbSplitMidi.Items[i].ToString().StartsWith(WinMmMidiGrabber.CurrentSplitMidi + " "))
                    {
                        cmbSplitMidi.SelectedIndex = i;
                        break;
                    }
                }
                // If no item matched and the list has more than 30 entries, index 30 is selected;
                // otherwise the split selection is left as it was.
                if (cmbSplitMidi.SelectedIndex < 0 && cmbSplitMidi.Items.Count > 30) cmbSplitMidi.SelectedIndex = 30;

                string chStr = WinMmMidiGrabber.CurrentMidiChannel.ToString();
                if (cmbMidiCh.Items.Contains(chStr)) cmbMidiCh.SelectedItem = chStr;
                else cmbMidiCh.SelectedIndex = 0;
            }
            catch { }
            // Placed after the catch so the flag is cleared even when filling throws.
            isPopulatingSelectors = false;
        }

        /// <summary>
        /// Kills host processes whose name contains "LiveArrangerVstHost" that are neither the
        /// style sampler process nor any process in channelProcesses.
        /// </summary>
        private void KillUnmanagedStaleSaviProcesses()
        {
            try
            {
                var procs = Process.GetProcesses();
                foreach (var p in procs)
                {
                    // Per-process try: access errors or processes exiting mid-check affect only
                    // that process, not the scan.
                    try
                    {
                        if (p.ProcessName.IndexOf("LiveArrangerVstHost", StringComparison.OrdinalIgnoreCase) >= 0 && !p.HasExited)
                        {
                            bool isManaged = false;
                            if (WinVstMidiInjector.styleSamplerProcess != null && !WinVstMidiInjector.styleSamplerProcess.HasExited && WinVstMidiInjector.styleSamplerProcess.Id == p.Id) isManaged = true;
                            foreach (var mp in channelProcesses.Values)
                            {
                                if (mp != null && !mp.HasExited && mp.Id == p.Id) { isManaged = true; break; }
                            }
                            // Waits up to 200 ms for each killed process.
                            if (!isManaged) { p.Kill(); p.WaitForExit(200); }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Appends a timestamped line to txtLog from any thread; calls from other threads are
        /// re-posted to the UI thread with BeginInvoke and return without waiting.
        /// </summary>
        private void Log(string msg)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<string>(Log), msg);
                return;
            }
            string dateStr = "[" + DateTime.Now.ToString("HH:mm:ss") + "] ";
            string line = dateStr + msg + Environment.NewLine;
            txtLog.AppendText(line);
        }

        /// <summary>
        /// Reads devices chosen inside the plugin window's own menu from the registry and adopts
        /// them. Only when something changed does it save, refresh the selectors and log.
        /// </summary>
        private void SyncFromPluginRegistryIfChanged()
        {
            try
            {
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey("Software\\Seib", false))
                {
                    if (root == null) return;
                    bool changed = false;

                    // The four instance keys are read in this order and each valid wave-out
                    // overwrites the last, so the last key in the list that holds a usable
                    // differing value wins.
                    string[] instanceKeys = new string[] { "savihost_RIGHT1", "savihost_RIGHT2", "savihost3x64", "savihost" };
                    foreach (var ik in instanceKeys)
                    {
                        using (RegistryKey sk = root.OpenSubKey(ik + "\\Settings", false))
                        {
                            if (sk == null) continue;
                            object val = sk.GetValue("WaveOut");
                            if (val is string)
                            {
                                string pWave = WinMmMidiGrabber.NormalizeWaveOutDeviceName(((string)val).Trim());
                                // Values "No Wave", "0" or empty are ignored, as is a name equal
                                // to the saved one after normalization.
                                if (!string.IsNullOrEmpty(pWave) && !pWave.Equals("No Wave", StringComparison.OrdinalIgnoreCase) && pWave != "0" && pWave != savedWaveOutDevice)
                                {
                                    savedWaveOutDevice = pWave;
                                    changed = true;
                                }
                            }
                            // MidiIn0 is preferred over MidiIn.
                            object midiVal = sk.GetValue("MidiIn0") ?? sk.GetValue("MidiIn");
                            if (midiVal is string)
                            {
                                string pMidi = ((string)midiVal).Trim();
                                // A MIDI input is adopted only while none is saved, so the first
                                // valid value found wins and later keys cannot replace it.
                                if (string.IsNullOrEmpty(savedMidiInDevice) && !string.IsNullOrEmpty(pMidi) && !pMidi.Equals("No MIDI", StringComparison.OrdinalIgnoreCase) && pMidi != savedMidiInDevice)
                                {
                                    savedMidiInDevice = pMidi;
                                    WinMmMidiGrabber.SelectedHardwareMidiInFilter = savedMidiInDevice;
                                    changed = true;
                                }
                            }
                        }
                    }

                    if (changed)
                    {
                        SavePersistentAudioMidiConfig();
                        PopulateAudioAndMidiSelectors();
                        Log("[AUTO-SAVED] Считаны и сохранены настройки из меню окна плагина: MIDI=(" + savedMidiInDevice + "), Audio=(" + savedWaveOutDevice + ")");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Syncs hardware and virtual MIDI ports, then rewrites the plugin-host registry settings
        /// with the normalized wave-out device. The sync call is outside the try, so its exceptions
        /// reach the caller.
        /// </summary>
        private void DisableSaviDirectHardwareMidi()
        {
            WinMmMidiGrabber.SyncHardwareAndVirtualMidiPorts();
            try
            {
                savedWaveOutDevice = WinMmMidiGrabber.NormalizeWaveOutDeviceName(savedWaveOutDevice);
                string validWave = savedWaveOutDevice;

                // The root is opened writable because ClearMidiInRecursive is given it to change
                // values under it.
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey("Software\\Seib", true))
                {
                    if (root != null)
                    {
                        // An empty saved MIDI input is recovered from the registry before the
                        // values there are cleared.
                        if (string.IsNullOrEmpty(savedMidiInDevice))
                        {
                            string foundMidiInStr = FindExistingMidiInString(root);
                            if (!string.IsNullOrEmpty(foundMidiInStr)) savedMidiInDevice = foundMidiInStr;
                        }
                        ClearMidiInRecursive(root, validWave);
                    }
                }

                // CreateSubKey creates each instance's Settings key when absent, so all eight
                // listed instances get the values even when the root did not exist above.
                string[] instanceKeys = new string[] { "savihost", "savihost3x64", "savihostx64", "savihost_RIGHT1", "savihost_RIGHT1_vst2", "savihost_RIGHT2", "savihost_RIGHT2_vst2", "Nexus" };
                foreach (var ik in instanceKeys)
                {
                    using (RegistryKey sk = Registry.CurrentUser.CreateSubKey("Software\\Seib\\" + ik + "\\Settings"))
                    {
                        if (sk != null)
                        {
                            WriteNoMidiAndSharedWaveValues(sk, validWave);
                        }
                    }
                }
            }
            catch { }
        }
    }
}
