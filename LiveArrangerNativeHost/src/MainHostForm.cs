/*
 * Builds and starts a host window that stays hidden in the background. The constructor sets
 * process-wide HTTP settings, loads the saved config from local application data and routes
 * hardware MIDI notes to an LED label. It then lays out four stacked settings panels above a
 * plugin list and a log, and attaches selector handlers that save the config and reapply settings.
 * Startup calls then run in a fixed order, ending with the HTTP server, the poll timer and the
 * first folder scan. SetVisibleCore keeps the window hidden until allowFormVisible is set, and the
 * workspace helpers limit writes to the workspace or to folders chosen in dialogs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Linq;

namespace LiveArrangerNativeHost
{
    public partial class MainHostForm : Form
    {
        public MainHostForm()
        { Text = "Live Arranger Studio - ASIO / Audio / MIDI & Clean VST3 Host (.exe)";

            // Looks for app_icon.png next to the executable, then in its public subfolder. The
            // image is scaled to 64x64 before it is turned into the window icon. Any failure is
            // swallowed, and the form keeps its default icon.
            try { string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_icon.png"); if (!File.Exists(icoPath)) icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "public", "app_icon.png"); if (File.Exists(icoPath)) using (var b = new Bitmap(icoPath)) using (var small = new Bitmap(b, new Size(64, 64))) Icon = Icon.FromHandle(small.GetHicon()); } catch { }
            Size = new Size(960, 690);
            StartPosition = FormStartPosition.CenterScreen;
            // Окно не показывается на панели задач при запуске
            ShowInTaskbar = false;
            
            BackColor = Color.FromArgb(14, 18, 26);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            // ПЕРЕХВАТЫВАЕМ КРЕСТИК: скрываем окно, слейв стабильно работает в фоне!
            FormClosing += new FormClosingEventHandler(delegate(object senderObj, FormClosingEventArgs eArgs) {
                // Only a user close is cancelled, and only while allowProcessExit is false. Closes
                // for other reasons, such as Windows shutdown or an application exit, go through,
                // so the process can still end.
                if (!allowProcessExit && eArgs.CloseReason == CloseReason.UserClosing) {
                    eArgs.Cancel = true;
                    allowFormVisible = false;
                    ShowInTaskbar = false;
                    this.Hide();
                }
            });

            // ПРИНУДИТЕЛЬНАЯ ПОДДЕРЖКА TLS 1.2 ДЛЯ ИДЕАЛЬНОЙ СВЯЗИ С CLOUD RELAY HTTPS!
            try {
                // These settings are process-wide and apply to every later WebClient or
                // HttpWebRequest connection. The try block keeps a failure to set them from
                // stopping startup.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls13 | System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls;
                // The certificate is accepted only when SslPolicyErrors is None. Any name mismatch
                // or chain error makes the connection fail.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = delegate(object s, System.Security.Cryptography.X509Certificates.X509Certificate c, System.Security.Cryptography.X509Certificates.X509Chain ch, System.Net.Security.SslPolicyErrors e) { return e == System.Net.Security.SslPolicyErrors.None; };
            } catch { }
            // УВЕЛИЧИВАЕМ ЛИМИТ ОДНОВРЕМЕННЫХ HTTP-ЗАПРОСОВ ДЛЯ МГНОВЕННОГО ОТКЛИКА TELEMETRY POLLING
            System.Net.ServicePointManager.DefaultConnectionLimit = 64;
            // With Expect100Continue off, request bodies are sent at once rather than after
            // waiting for a 100-Continue reply from the server.
            System.Net.ServicePointManager.Expect100Continue = false;

            // ПОСТОЯННОЕ ЛОКАЛЬНОЕ ХРАНИЛИЩЕ (LocalApplicationData)
            appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiveArrangerStudio");
            // Creates the storage folder before the config path is used, so the first save on a
            // fresh machine has somewhere to write.
            if (!Directory.Exists(appDir)) Directory.CreateDirectory(appDir);
            configFilePath = Path.Combine(appDir, "host_audio_midi.cfg");
            this.LoadPersistentAudioMidiConfig();
            // If no VST folders came back from the saved config, the defaults are filled in and
            // saved at once, so the next start loads them from the file.
            if (vstDirs.Count == 0) { vstDirs = DiscoverInitialSystemVstFoldersOnC(); SavePersistentAudioMidiConfig(); }

            // ПЕРЕХВАТЧИК ФИЗИЧЕСКОЙ MIDI КЛАВИАТУРЫ -> LED
            WinMmMidiGrabber.OnRightHandHardwareMidiNote = delegate(int pitch, int vel, bool isNoteOn) {
                string noteName = WinMmMidiGrabber.FormatNoteName(pitch);
                // A note counts as left hand only while the split filter is on, and the split note
                // itself belongs to the left. With split 54, pitch 54 is left and 55 is right.
                // With the filter off, every note is right hand.
                bool isLeft = WinMmMidiGrabber.SplitFilterEnabled && (pitch <= WinMmMidiGrabber.CurrentSplitMidi);
                // InvokeRequired is false until the form has a handle. A handle is created further
                // down, before the MIDI input is opened. BeginInvoke queues the label update on
                // the UI thread, so the MIDI callback does not wait for it.
                if (this.InvokeRequired) {
                    this.BeginInvoke(new Action(delegate() {
                        // ВИЗУАЛЬНЫЙ LED-ИНДИКАТОР (всегда мгновенно обновляет надпись и показывает реальные команды с клавы!)
                        if (isLeft) {
                            // ЛЕВАЯ РУКА ИГРАЕТ НА ФИЗИЧЕСКОЙ КЛАВЕ!
                            lblMidiLed.Text = "🎹 ЛЕВАЯ РУКА (АККОРД СТИЛЯ): " + noteName + " [" + pitch + "] (vel=" + vel + ") -> СТИЛЬ";
                            lblMidiLed.ForeColor = Color.FromArgb(255, 205, 110);
                        } else {
                            // ПРАВАЯ РУКА ИГРАЕТ НА ФИЗИЧЕСКОЙ КЛАВЕ!
                            lblMidiLed.Text = "🎹 ПРАВАЯ РУКА (СОЛО): " + noteName + " [" + pitch + "] (vel=" + vel + ") -> RIGHT 1";
                            lblMidiLed.ForeColor = Color.FromArgb(110, 255, 175);
                        }
                    }));
                }
            };


            // ПАНЕЛЬ ГЛОБАЛЬНЫХ АУДИО НАСТРОЕК
            Panel panelAudio = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Color.FromArgb(22, 28, 42), Padding = new Padding(12) };
            
            // Строка 1: Статус
            lblStatus = new Label { Text = "LIVE ARRANGER STUDIO - МОНИТОР ДВИЖКА (ФОновый Хост)  |  Управление параметрами осуществляется автоматически из окна «Настройки»", ForeColor = Color.FromArgb(80, 250, 160), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Location = new Point(14, 8), AutoSize = true };
            // Shows the split banner at startup. UpdateTopSplitLedBanner writes the same text
            // later, after the LED has replaced it with a note readout.
            lblMidiLed = new Label { Text = "СПЛИТ КЛАВИАТУРЫ АКТИВЕН: Левая рука (<= " + WinMmMidiGrabber.CurrentSplitMidi + " / " + WinMmMidiGrabber.FormatNoteName(WinMmMidiGrabber.CurrentSplitMidi) + ") заблокирована от VST | Правая рука -> напрямую в VST", ForeColor = Color.FromArgb(140, 185, 255), Font = new Font("Consolas", 9f, FontStyle.Bold), Location = new Point(14, 31), AutoSize = true };
            panelAudio.Controls.Add(lblStatus);
            panelAudio.Controls.Add(lblMidiLed);
            
            // Строка 2: ВЫБОР АУДИО НАСТРОЕК
            Panel panelSettings = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.FromArgb(16, 21, 32), Padding = new Padding(8, 5, 8, 5) };
            Label lblWaveOut = new Label { Text = "ASIO / AUDIO OUT:", ForeColor = Color.FromArgb(120, 255, 190), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Location = new Point(10, 12), AutoSize = true };
            cmbWaveOut = new ComboBox { Location = new Point(132, 8), Size = new Size(310, 26), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(10,13,20), ForeColor = Color.FromArgb(120, 255, 190), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            Label lblSampleRate = new Label { Text = "ЧАСТОТА:", ForeColor = Color.FromArgb(180, 210, 255), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Location = new Point(452, 12), AutoSize = true };
            cmbSampleRate = new ComboBox { Location = new Point(522, 8), Size = new Size(92, 26), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(10,13,20), ForeColor = Color.White, Font = new Font("Segoe UI", 9f) };
            // The rates are stored as strings, and the change handler parses them back into
            // savedSampleRate.
            cmbSampleRate.Items.AddRange(new object[] { "44100", "48000", "88200", "96000" });
            Label lblBuffer = new Label { Text = "БУФЕР:", ForeColor = Color.FromArgb(180, 210, 255), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Location = new Point(624, 12), AutoSize = true };
            cmbBufferSize = new ComboBox { Location = new Point(678, 8), Size = new Size(88, 26), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(10,13,20), ForeColor = Color.White, Font = new Font("Segoe UI", 9f) };
            cmbBufferSize.Items.AddRange(new object[] { "128", "256", "512", "1024", "2048" });
            
            Button btnSaveSettings = new Button { Text = "SAVE && OK (СОХРАНИТЬ)", Location = new Point(774, 6), Size = new Size(160, 29), BackColor = Color.FromArgb(20, 128, 90), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
            // Saves first, then pushes the current split enable state and split note to the hooks,
            // then reloads open plugins. The reload therefore sees the saved values.
            btnSaveSettings.Click += delegate {
                SavePersistentAudioMidiConfig();
                WinVstMidiInjector.UpdateAllSplitHooks(WinMmMidiGrabber.SplitFilterEnabled, WinMmMidiGrabber.CurrentSplitMidi);
                ApplyAndReloadOpenVstAudio();
            };

            panelSettings.Controls.AddRange(new Control[] { lblWaveOut, cmbWaveOut, lblSampleRate, cmbSampleRate, lblBuffer, cmbBufferSize, btnSaveSettings });

            // Строка 3: СПЛИТ И MIDI (под верхней панелью)
            Panel panelSplit = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.FromArgb(14, 18, 28), Padding = new Padding(8, 5, 8, 5) };
            Label lblMidiIn = new Label { Text = "MIDI ВХОД (VST):", ForeColor = Color.FromArgb(150, 210, 255), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Location = new Point(10, 12), AutoSize = true };
            cmbMidiIn = new ComboBox { Location = new Point(132, 8), Size = new Size(310, 26), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(10,13,20), ForeColor = Color.FromArgb(160, 220, 255), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            
            Label lblSplitCh = new Label { Text = "ТОЧКА СПЛИТА:", ForeColor = Color.FromArgb(255, 205, 110), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Location = new Point(452, 12), AutoSize = true };
            cmbSplitMidi = new ComboBox { Location = new Point(555, 8), Size = new Size(105, 26), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(10,13,20), ForeColor = Color.FromArgb(255, 215, 120), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            // Offers split notes 24 to 84. Each item reads "number (name)", and the change handler
            // parses back only the number before the first space.
            for (int n = 24; n <= 84; n++) {
                string note = WinMmMidiGrabber.FormatNoteName(n);
                cmbSplitMidi.Items.Add(n + " (" + note + ")");
            }
            Label lblMidiCh = new Label { Text = "КАНАЛ:", ForeColor = Color.FromArgb(180, 210, 255), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Location = new Point(668, 12), AutoSize = true };
            cmbMidiCh = new ComboBox { Location = new Point(722, 8), Size = new Size(46, 26), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(10,13,20), ForeColor = Color.White, Font = new Font("Segoe UI", 9f) };
            // Lists channels 1 to 16 as text. The change handler parses the text and clamps it to
            // the same range.
            for (int ch = 1; ch <= 16; ch++) cmbMidiCh.Items.Add(ch.ToString());

            Button btnSettingsSplitSave = new Button { Text = "СПЛИТ И НАСТРОЙКИ (SAVE)", Location = new Point(774, 6), Size = new Size(160, 29), BackColor = Color.FromArgb(180, 95, 20), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8f, FontStyle.Bold) };
            // This is the first of two Click handlers on this button. The second, attached near
            // the end of the constructor, hides the window. Both run in the order attached: the
            // modal dialog first, then the hide once the dialog closes.
            btnSettingsSplitSave.Click += delegate {
                OpenPluginSettingsDialogModal();
            };

            panelSplit.Controls.AddRange(new Control[] { lblMidiIn, cmbMidiIn, lblSplitCh, cmbSplitMidi, lblMidiCh, cmbMidiCh, btnSettingsSplitSave });
            
            // Populate Window System Hardware Devices
            PopulateAudioAndMidiSelectors();

            // МГНОВЕННЫЙ ИЗОЛИРОВАННЫЙ ВЫБОР ВХОДНОГО ОБОРУДОВАНИЯ (ЛЕВАЯ/ПРАВАЯ РУКА И СПЛИТ)
            cmbWaveOut.SelectedIndexChanged += delegate {
                // Every selector handler checks isPopulatingSelectors, so a programmatic refill of
                // the lists does not save the config or reload plugins.
                if (!isPopulatingSelectors && cmbWaveOut.SelectedItem != null) {
                    savedWaveOutDevice = cmbWaveOut.SelectedItem.ToString();
                    SavePersistentAudioMidiConfig();
                    ApplyAndReloadOpenVstAudio();
                }
            };
            cmbSampleRate.SelectedIndexChanged += delegate {
                // Changing the rate or buffer saves the config and calls
                // DisableSaviDirectHardwareMidi. Unlike the output and MIDI-in handlers, it does
                // not call ApplyAndReloadOpenVstAudio.
                if (!isPopulatingSelectors && cmbSampleRate.SelectedItem != null) { int.TryParse(cmbSampleRate.SelectedItem.ToString(), out savedSampleRate); SavePersistentAudioMidiConfig(); DisableSaviDirectHardwareMidi(); Log("[AUDIO] Sample Rate saved: " + savedSampleRate + " Hz"); }
            };
            cmbBufferSize.SelectedIndexChanged += delegate {
                if (!isPopulatingSelectors && cmbBufferSize.SelectedItem != null) { int.TryParse(cmbBufferSize.SelectedItem.ToString(), out savedBufferSize); SavePersistentAudioMidiConfig(); DisableSaviDirectHardwareMidi(); Log("[AUDIO] Buffer Size saved: " + savedBufferSize + " samples"); }
            };
            cmbMidiIn.SelectedIndexChanged += delegate {
                if (!isPopulatingSelectors && cmbMidiIn.SelectedItem != null) {
                    savedMidiInDevice = cmbMidiIn.SelectedItem.ToString();
                    // The chosen device name is also passed to the grabber's input filter before
                    // the config is saved and open plugins are reloaded.
                    WinMmMidiGrabber.SelectedHardwareMidiInFilter = savedMidiInDevice;
                    SavePersistentAudioMidiConfig();
                    ApplyAndReloadOpenVstAudio();
                    Log("[MIDI IN] Saved & applied MIDI input (Right Hand > Split only): " + savedMidiInDevice);
                }
            };
            cmbSplitMidi.SelectedIndexChanged += delegate {
                if (!isPopulatingSelectors && cmbSplitMidi.SelectedItem != null) {
                    string txt = cmbSplitMidi.SelectedItem.ToString();
                    int val = 54;
                    int sp = txt.IndexOf(' ');
                    // The split is applied only when the text before the first space parses as an
                    // integer. For item "60 (…)", sp is 2 and val becomes 60.
                    if (sp > 0 && int.TryParse(txt.Substring(0, sp), out val)) {
                        WinMmMidiGrabber.CurrentSplitMidi = val;
                        // The hooks get the new split before the save, so open plugins filter at
                        // the new point even if the save fails.
                        WinVstMidiInjector.UpdateAllSplitHooks(WinMmMidiGrabber.SplitFilterEnabled, val);
                        SavePersistentAudioMidiConfig();
                        DisableSaviDirectHardwareMidi();
                        RefreshAllOpenPluginFrameMenus();
                        Log("[MIDI SPLIT SAVED] Левая рука <= " + val + " (" + WinMmMidiGrabber.FormatNoteName(val) + ") заблокирована от VST плагина!");
                    }
                }
            };
            cmbMidiCh.SelectedIndexChanged += delegate {
                if (!isPopulatingSelectors && cmbMidiCh.SelectedItem != null) {
                    int ch = 1;
                    if (int.TryParse(cmbMidiCh.SelectedItem.ToString(), out ch)) {
                        // The clamp keeps the channel within 1..16 whatever the text holds.
                        WinMmMidiGrabber.CurrentMidiChannel = Math.Max(1, Math.Min(16, ch));
                        SavePersistentAudioMidiConfig();
                        Log("[MIDI CH] VST MIDI Channel set to Ch " + WinMmMidiGrabber.CurrentMidiChannel);
                    }
                }
            };

            // Строка 3: Жетоны управления и поиска VST
            Panel panelLoader = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(18, 22, 33), Padding = new Padding(10, 6, 10, 6) };
            btnOpenSelected = new Button { Text = "OPEN VST PLUGIN", Location = new Point(10, 7), Size = new Size(160, 32), BackColor = Color.FromArgb(88, 56, 196), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnOpenSelected.Click += delegate {
                // Nothing happens when no list row is selected. A selection always opens on
                // channel RIGHT1 with an empty final argument, which is the same call the list's
                // double-click makes.
                PluginItem item = lstPlugins.SelectedItem as PluginItem;
                if (item != null) OpenVstPlugin(item.FilePath, item.Name, "RIGHT1", "");
            };
            
            btnAddFolder = new Button { Text = "+ ПАПКА", Location = new Point(176, 7), Size = new Size(100, 32), BackColor = Color.FromArgb(20, 110, 80), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
            btnAddFolder.Click += delegate {
                using (FolderBrowserDialog fbd = new FolderBrowserDialog()) {
                    fbd.Description = "Выберите папку с VST3 или VST2 инструментами (.vst3 / .dll)";
                    if (fbd.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(fbd.SelectedPath)) {
                        // List<string>.Contains compares case-sensitively. The same folder typed
                        // with different letter case is therefore added as a second entry.
                        string dir = fbd.SelectedPath.Trim();
                        if (!vstDirs.Contains(dir)) {
                            vstDirs.Add(dir);
                            SavePersistentAudioMidiConfig();
                            Log("[FOLDER ADDED] Добавлена новая папка: " + dir);
                            // Only a newly added folder triggers a scan, passing true, while
                            // startup passes false.
                            ScanVstFolders(true);
                        } else Log("[INFO] Папка уже в списке: " + dir);
                    }
                }
            };
            
            btnManageFolders = new Button { Text = "ПАПКИ VST", Location = new Point(282, 7), Size = new Size(105, 32), BackColor = Color.FromArgb(35, 65, 115), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
            btnManageFolders.Click += delegate { ShowManageFoldersDialog(); };
            
            btnRescan = new Button { Text = "RESCAN VST", Location = new Point(393, 7), Size = new Size(110, 32), BackColor = Color.FromArgb(40, 52, 78), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
            btnRescan.Click += delegate { ScanVstFolders(true); };
            
            btnSplitMidiSettings = new Button { Text = "СПЛИТ И MIDI", Location = new Point(509, 7), Size = new Size(140, 32), BackColor = Color.FromArgb(170, 90, 20), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
            btnSplitMidiSettings.Click += delegate {
                OpenPluginSettingsDialogModal();
            };

            txtSearch = new TextBox { Location = new Point(656, 10), Size = new Size(278, 26), BackColor = Color.FromArgb(10, 13, 20), ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f), Text = "" };
            // Filters the list again on every keystroke.
            txtSearch.TextChanged += delegate { FilterPluginList(); };

            panelLoader.Controls.AddRange(new Control[] { btnOpenSelected, btnAddFolder, btnManageFolders, btnRescan, btnSplitMidiSettings, txtSearch });

            // Панель списка
            // Sized to the window before the splitter is placed: a distance past the container's height throws.
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Size = ClientSize, SplitterDistance = 240 };
            // A double-click on a row opens the plugin the same way as the OPEN VST PLUGIN button.
            lstPlugins = new ListBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(10, 13, 20), ForeColor = Color.FromArgb(220, 235, 255), Font = new Font("Consolas", 9.5f), BorderStyle = BorderStyle.FixedSingle };
            lstPlugins.DoubleClick += delegate {
                PluginItem item = lstPlugins.SelectedItem as PluginItem;
                if (item != null) OpenVstPlugin(item.FilePath, item.Name, "RIGHT1", "");
            };
            split.Panel1.Controls.Add(lstPlugins);

            // ПАНЕЛЬ СОБЫТИЙ ЖУРНАЛА (ПОД СПИСКОМ ПЛАГИНОВ)
            txtLog = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(8, 10, 15), ForeColor = Color.FromArgb(130, 240, 175), Font = new Font("Consolas", 9f), BorderStyle = BorderStyle.FixedSingle };
            split.Panel2.Controls.Add(txtLog);

            // WinForms docks the last added control first. So panelAudio ends up topmost, followed
            // by panelSettings, panelSplit and panelLoader, and split fills whatever space is
            // left.
            Controls.Add(split);
            Controls.Add(panelLoader);
            Controls.Add(panelSplit);
            Controls.Add(panelSettings);
            Controls.Add(panelAudio);

            // ВСЕГДА ОСТАВЛЯЕМ ВКЛАДКУ НАСТРОЕК АКТИВНОЙ И РАЗБЛОКИРОВАННОЙ ДЛЯ ДАННЫХ
            cmbWaveOut.Enabled = true;
            // The selectors and the save button are set enabled and restyled explicitly after
            // layout, so they stay usable whatever the earlier setup did.
            cmbSampleRate.Enabled = true;
            cmbBufferSize.Enabled = true;
            cmbMidiIn.Enabled = true;
            cmbSplitMidi.Enabled = true;
            cmbMidiCh.Enabled = true;
            btnSaveSettings.Text = "SAVE && OK (СОХРАНИТЬ)";
            btnSaveSettings.Enabled = true;
            btnSaveSettings.BackColor = Color.FromArgb(20, 128, 90);

            // The button is relabelled, and this extra handler hides the window the same way a
            // user close does: allowFormVisible is cleared and the taskbar entry is dropped.
            btnSettingsSplitSave.Text = "СКРЫТЬ В ФОН";
            btnSettingsSplitSave.BackColor = Color.FromArgb(45, 65, 95);
            btnSettingsSplitSave.Click += delegate { allowFormVisible = false; this.ShowInTaskbar = false; this.Hide(); };

            btnSplitMidiSettings.Visible = true;

            // The form is never shown at startup, so its handle is created here. InvokeRequired
            // and BeginInvoke in the MIDI callback, and the timers started below, need a handle.
            if (!IsHandleCreated) CreateHandle();

            // ПРИБИВАЕМ ЗАВИСШИЕ PID СЛЕЙВА ОТ ПРОШЛЫХ ЗАПУСКОВ И ОТКЛЮЧАЕМ ПРЯМОЙ ХОСТИНГ
            KillUnmanagedStaleSaviProcesses();
            // Stale processes are ended before the direct hardware MIDI path is turned off and the
            // hardware input is opened. The plugin host, HTTP server and poll timer start only
            // after that.
            this.DisableSaviDirectHardwareMidi();
            WinMmMidiGrabber.OpenRightHandHardwareMidiInput();
            
            EnsurePortableVstHost();
            WinVstMidiInjector.EnsureStyleSamplerRunning();

            StartLocalHttpServer();
            StartRealtimePollTimer();
            
            // The first scan runs last with false, once the server and timer are already running.
            ScanVstFolders(false);
        }

        /// <summary>
        /// Loaded from the config file. If it is empty, the constructor fills it with default
        /// folders and saves it.
        /// </summary>
        public List<string> vstDirs = new List<string>();
        /// <summary>
        /// Defaults apply until the config loads. The rate and buffer are overwritten by the combo
        /// handlers' parsing.
        /// </summary>
        string savedWaveOutDevice = ""; int savedSampleRate = 44100; int savedBufferSize = 512; string savedMidiInDevice = ""; 
        string saviVst3ExePath = ""; string saviVst2ExePath = ""; string relayBaseUrl = "http://localhost:5173"; string lastClip = "";
        /// <summary>
        /// A value of DateTime.MinValue means no busy period has started.
        /// </summary>
        string lastTitleToken = ""; DateTime relayBusySince = DateTime.MinValue; 


        string lastTitleMidiToken = "";
        string lastTitleMixerToken = "";
        string lastTitleScalerToken = "";
        /// <summary>
        /// Starts at -1 so that the first count read, even zero, differs from the stored value.
        /// </summary>
        int lastTelemetryNoteCount = -1;
        /// <summary>
        /// A value of DateTime.MinValue means no scan report has been attempted yet.
        /// </summary>
        DateTime lastScanReportAttempt = DateTime.MinValue;

        // МОНИТОРИНГ ЗАПУСКА И КЭШ ОКОН ПЛАГИНОВ
        public Dictionary<string, DateTime> channelLaunchTimes = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, bool> channelAudibleState = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase) { { "RIGHT1", true }, { "RIGHT2", true } };
        /// <summary>
        /// These are the starting volumes for the two right-hand channels: 108 for RIGHT1 and 57
        /// for RIGHT2.
        /// </summary>
        public Dictionary<string, int> channelVolumeState = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { { "RIGHT1", 108 }, { "RIGHT2", 57 } };
        /// <summary>
        /// Pan is signed, -64..63, so 0 is the centre (sent as CC10 = 64).
        /// </summary>
        public Dictionary<string, int> channelPanState = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { { "RIGHT1", 0 }, { "RIGHT2", 0 } };
        public int masterVolumeState = 100;

        List<PluginItem> plugins = new List<PluginItem>();
        string appDir = ""; string configFilePath = "";
        /// <summary>
        /// These are keyed by channel name, like RIGHT1, and track the process, plugin path, plugin
        /// title and window state for each channel.
        /// </summary>
        Dictionary<string, Process> channelProcesses = new Dictionary<string, Process>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> channelOpenedPluginPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> channelOpenedPluginTitles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, bool> channelWindowShowing = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        ComboBox cmbWaveOut, cmbSampleRate, cmbBufferSize, cmbMidiIn, cmbSplitMidi, cmbMidiCh;
        Label lblStatus, lblMidiLed;
        ListBox lstPlugins;
        TextBox txtSearch, txtLog;
        Button btnOpenSelected, btnAddFolder, btnManageFolders, btnRescan, btnSplitMidiSettings;

        /// <summary>
        /// All flags start false, so allowFormVisible keeps the window hidden from the first show
        /// attempt on.
        /// </summary>
        bool isPopulatingSelectors, isSettingsDialogOpen, allowFormVisible, allowProcessExit, relayBusy, useAltRelayUrl, sawMainStudioApp;
        /// <summary>
        /// Set from the scan report task, read by the poll timer.
        /// </summary>
        volatile bool reportedScanConfirmed;
        long lastRelayId;
        /// <summary>
        /// These counters start at zero and are advanced outside the constructor.
        /// </summary>
        int frameTickCounter, studioMissingChecks;
        WebClient relayClient;
        System.Windows.Forms.Timer pollTimer;
        TcpListener tcpListener;

        /// <summary>
        /// timeBeginPeriod is the winmm call that sets the minimum resolution of the system timer,
        /// in milliseconds.
        /// </summary>
        [DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint uPeriod);

        /// <summary>
        /// The form stays hidden until /show-host-monitor allows it, whoever asks to show it. A
        /// refused show is still passed on and undone at once: Mono's message loop runs its
        /// timers only once the main form has been shown.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value);
            // A hide request (false) passes straight through. A show request is passed on and then
            // reversed at once unless allowFormVisible is true.
            if (value && !allowFormVisible) base.SetVisibleCore(false);
        }

        /// <summary>
        /// The workspace root is Documents\Live Arranger Studio; parts are joined below it.
        /// </summary>
        static string GetWorkspacePath(params string[] parts)
        {
            // Personal is the user's Documents folder. For example, GetWorkspacePath("Styles",
            // "a.sty") gives Documents\Live Arranger Studio\Styles\a.sty, and with no parts it
            // returns the root.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Live Arranger Studio");
            foreach (string part in parts) path = Path.Combine(path, part);
            return path;
        }

        // Folders the user chose in this host's dialogs since it started; requests write only there or in the workspace.
        static readonly HashSet<string> userChosenFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static void AddUserChosenFolder(string folder)
        {
            // The lock matches the one in CheckInsideWritableFolder, so adding and checking from
            // different threads do not overlap.
            lock (userChosenFolders) userChosenFolders.Add(folder);
        }

        static void CheckInsideWritableFolder(string path)
        {
            // The path is made full, which resolves relative parts and "..", and given exactly one
            // trailing separator. Matching on a folder boundary then works: a chosen C:\Music
            // becomes C:\Music\, which covers C:\Music\a but not C:\MusicX\a, and
            // C:\Music\..\Windows resolves outside it.
            Func<string, string> asFolder = p => Path.GetFullPath(p).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string full = asFolder(path);
            lock (userChosenFolders)
                foreach (string folder in userChosenFolders.Concat(new[] { GetWorkspacePath() }))
                    if (full.StartsWith(asFolder(folder), StringComparison.OrdinalIgnoreCase)) return;
            // A path that starts with none of the allowed folders throws, so the caller's write
            // never begins.
            throw new UnauthorizedAccessException("Not in the workspace or a chosen folder: " + path);
        }

        List<string> DiscoverInitialSystemVstFoldersOnC()
        {
            // Returns the default VST folder list unchanged.
            return GetDefaultVstDirs();
        }

        void UpdateTopSplitLedBanner()
        {
            // Replaces the per-note readout on the LED label with the idle banner for the current
            // split note, in the banner's original colour.
            lblMidiLed.Text = "СПЛИТ КЛАВИАТУРЫ АКТИВЕН: Левая рука (<= " + WinMmMidiGrabber.CurrentSplitMidi + " / " + WinMmMidiGrabber.FormatNoteName(WinMmMidiGrabber.CurrentSplitMidi) + ") заблокирована от VST | Правая рука -> напрямую в VST";
            lblMidiLed.ForeColor = Color.FromArgb(140, 185, 255);
        }
    }
}
