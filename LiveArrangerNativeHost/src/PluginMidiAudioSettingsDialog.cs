/*
 * A settings dialog for a hosted plugin process that edits the keyboard split, the MIDI input and
 * channel, the audio output device, the sample rate and the buffer size. The constructor seeds the
 * public Selected fields from the current values, builds every control and wires the handlers.
 * Split edits are pushed to WinVstMidiInjector.UpdateAllSplitHooks as soon as they change, before
 * any save. A 50 ms timer reads split-hook telemetry from the target process to show the last note
 * and to finish key-learn mode. The save-type buttons copy control state into the Selected fields
 * through CollectSelections and then invoke OnSaveCallback, and the caller reads those fields
 * together with DialogResult.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace LiveArrangerNativeHost {
    /// <summary>
    /// The caller reads results from the public fields. DialogResult.OK means save and close,
    /// Cancel means close only, and Retry means one of the OpenNativeSavi flags was set.
    /// </summary>
    public class PluginMidiAudioSettingsDialog : Form {
        /// <summary>
        /// These hold the constructor values until CollectSelections overwrites them. That happens
        /// in SAVE, SAVE &amp; OK and both native-window buttons.
        /// </summary>
        public string SelectedWaveOut;
        public string SelectedMidiIn;
        public int SelectedSampleRate;
        public int SelectedBufferSize;

        /// <summary>
        /// This is the top note of the left-hand range. Notes at or below it are reported as
        /// blocked from the plugin, and notes above it pass through.
        /// </summary>
        public int SelectedSplitMidi;
        public bool SelectedSplitEnabled;
        /// <summary>
        /// The channel is 1-based (1..16), taken as the cmbCh index plus one.
        /// </summary>
        public int SelectedMidiChannel;

        /// <summary>
        /// Only the matching native-window button sets these flags, and it always pairs the flag
        /// with DialogResult.Retry.
        /// </summary>
        public bool OpenNativeSaviWaveDialog = false;
        public bool OpenNativeSaviMidiDialog = false;
        /// <summary>
        /// This may be null, so every caller checks it first. It runs after CollectSelections, so
        /// the Selected fields are already current when it fires.
        /// </summary>
        public Action OnSaveCallback;

        private CheckBox chkSplitEnabled;
        private ComboBox cmbSplit;
        private Button btnLearnSplit;
        private Label lblSplitRangeInfo;
        private Label lblLiveSplitMonitor;

        private ComboBox cmbAudio, cmbMidi, cmbSr, cmbBuf, cmbCh;
        private Label lblSavedBanner;

        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so the handler can update labels and the
        /// combobox directly.
        /// </summary>
        private System.Windows.Forms.Timer monitorTimer;
        /// <summary>
        /// The learn button toggles this flag. The timer clears it once a key is captured.
        /// </summary>
        private bool isLearningSplit = false;
        /// <summary>
        /// This is TotalNotesReceived at the moment learning starts, or -1 when no telemetry could
        /// be read.
        /// </summary>
        private int learnBaselineNoteCount = -1;
        /// <summary>
        /// This may be null. The timer and learn mode then skip every telemetry read.
        /// </summary>
        private Process activeVstProcess = null;

        public PluginMidiAudioSettingsDialog(string curWave, string curMidi, int curSr, int curBuf, int curSplit, bool curSplitEnabled, int curCh, Process targetProc) {
            activeVstProcess = targetProc;

            SelectedWaveOut = curWave;
            SelectedMidiIn = curMidi;
            SelectedSampleRate = curSr;
            SelectedBufferSize = curBuf;
            SelectedSplitMidi = curSplit;
            SelectedSplitEnabled = curSplitEnabled;
            SelectedMidiChannel = curCh;

            Text = "Настройки Сплита Клавиатуры, MIDI и Аудио в VST-плагине (Save & OK)";
            Size = new Size(640, 520);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            BackColor = Color.FromArgb(16, 20, 30);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            Panel pnlSplit = new Panel { Location = new Point(14, 12), Size = new Size(596, 182), BackColor = Color.FromArgb(24, 31, 48), BorderStyle = BorderStyle.FixedSingle };
            Label lblSplitHdrMain = new Label { Text = "1. СПЛИТ КЛАВИАТУРЫ В ПЛАГИНЕ (БЛОКИРОВКА ЛЕВОЙ СТОРОНЫ ОТ VST):", Location = new Point(12, 10), AutoSize = true, ForeColor = Color.FromArgb(255, 215, 110), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };

            chkSplitEnabled = new CheckBox {
                Text = "Включить Сплит Клавиатуры (Не передавать миди-сообщения с левой руки в VST плагин)",
                Location = new Point(14, 36),
                AutoSize = true,
                Checked = curSplitEnabled,
                ForeColor = Color.FromArgb(130, 255, 190),
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold)
            };

            Label lblSplitHdr = new Label { Text = "Точка сплита (верхняя нота левой руки):", Location = new Point(14, 68), AutoSize = true, ForeColor = Color.White, Font = new Font("Segoe UI", 9.0f, FontStyle.Bold) };

            cmbSplit = new ComboBox { Location = new Point(275, 64), Size = new Size(145, 26), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(10, 14, 22), ForeColor = Color.FromArgb(255, 220, 120), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            // This adds 61 entries for notes 24..84, so an item's index is always the note minus
            // 24. A curSplit outside that range leaves no item selected.
            for (int n = 24; n <= 84; n++) {
                string noteName = WinMmMidiGrabber.FormatNoteName(n);
                cmbSplit.Items.Add(n + " (" + noteName + ")");
                if (n == curSplit) cmbSplit.SelectedIndex = cmbSplit.Items.Count - 1;
            }
            // The fallback index 30 maps to note 54, the same default that GetCurrentSelectedSplit
            // uses.
            if (cmbSplit.SelectedIndex < 0) cmbSplit.SelectedIndex = (54 - 24);

            btnLearnSplit = new Button { Text = "Задать клавишей MIDI", Location = new Point(430, 63), Size = new Size(152, 28), BackColor = Color.FromArgb(75, 55, 145), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
            // A second click cancels learning. The baseline count is recorded so that a note
            // already in the telemetry before the click is not taken as the learned key.
            btnLearnSplit.Click += delegate {
                isLearningSplit = !isLearningSplit;
                if (isLearningSplit) {
                    WinVstMidiInjector.SplitHookTelemetry telemetry;
                    if (activeVstProcess != null && WinVstMidiInjector.ReadSplitHookTelemetry(activeVstProcess, out telemetry)) {
                        learnBaselineNoteCount = telemetry.TotalNotesReceived;
                    } else {
                        // With -1 as the baseline, the first telemetry read that reports any other
                        // count is treated as a new note.
                        learnBaselineNoteCount = -1;
                    }
                    btnLearnSplit.Text = "Нажмите клавишу...";
                    btnLearnSplit.BackColor = Color.FromArgb(210, 120, 20);
                } else {
                    btnLearnSplit.Text = "Задать клавишей MIDI";
                    btnLearnSplit.BackColor = Color.FromArgb(75, 55, 145);
                }
            };

            lblSplitRangeInfo = new Label { Location = new Point(14, 100), Size = new Size(568, 22), ForeColor = Color.FromArgb(190, 215, 255), Font = new Font("Segoe UI", 8.8f, FontStyle.Bold) };
            // This builds the range text and applies the split to the hooks. For example, split 54
            // gives left 0..54 and right 55..127. Math.Min keeps the right-hand note name within
            // MIDI's 0..127.
            Action updateSplitLabels = delegate {
                int currentSplitVal = GetCurrentSelectedSplit();
                bool isEnabled = chkSplitEnabled.Checked;
                string leftNoteName = WinMmMidiGrabber.FormatNoteName(currentSplitVal);
                string rightNoteName = WinMmMidiGrabber.FormatNoteName(Math.Min(127, currentSplitVal + 1));
                if (isEnabled) {
                    lblSplitRangeInfo.Text = "ЛЕВАЯ РУКА: 0 .. " + currentSplitVal + " (" + leftNoteName + ") -> БЛОКИРУЕТСЯ ОТ VST  |  ПРАВАЯ РУКА: " + (currentSplitVal + 1) + " (" + rightNoteName + ") .. 127 -> ЗВУЧИТ В VST";
                    lblSplitRangeInfo.ForeColor = Color.FromArgb(255, 210, 115);
                } else {
                    lblSplitRangeInfo.Text = "СПЛИТ ВЫКЛЮЧЕН: Вся клавиатура (0..127) передаётся в VST-инструмент.";
                    lblSplitRangeInfo.ForeColor = Color.FromArgb(180, 190, 210);
                }
                // This runs on every checkbox or combobox change, so the live filter follows the
                // UI before SAVE. Nothing in this dialog reverts it when the window is closed with
                // the close button.
                WinVstMidiInjector.UpdateAllSplitHooks(isEnabled, currentSplitVal);
            };

            chkSplitEnabled.CheckedChanged += new EventHandler(delegate { updateSplitLabels(); });
            cmbSplit.SelectedIndexChanged += new EventHandler(delegate { updateSplitLabels(); });
            // The SelectedIndex assignments above ran before these handlers were attached, so they
            // fired nothing. This explicit call syncs the label and the hooks with the starting
            // values.
            updateSplitLabels();

            lblLiveSplitMonitor = new Label {
                Text = "Монитор MIDI-сплита: нажмите любую клавишу на MIDI-клавиатуре для проверки отсечения левой руки...",
                Location = new Point(14, 126),
                Size = new Size(568, 44),
                BackColor = Color.FromArgb(12, 16, 26),
                ForeColor = Color.FromArgb(140, 210, 255),
                Font = new Font("Consolas", 8.8f, FontStyle.Bold),
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = ContentAlignment.MiddleLeft
            };

            pnlSplit.Controls.Add(lblSplitHdrMain);
            pnlSplit.Controls.Add(chkSplitEnabled);
            pnlSplit.Controls.Add(lblSplitHdr);
            pnlSplit.Controls.Add(cmbSplit);
            pnlSplit.Controls.Add(btnLearnSplit);
            pnlSplit.Controls.Add(lblSplitRangeInfo);
            pnlSplit.Controls.Add(lblLiveSplitMonitor);

            // MIDI Device
            Label lblMidiHdr = new Label { Text = "2. MIDI Вход (Клавиатура):", Location = new Point(18, 210), AutoSize = true, Font = new Font("Segoe UI", 9.0f, FontStyle.Bold) };
            cmbMidi = new ComboBox { Location = new Point(235, 206), Size = new Size(255, 26), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(10, 14, 22), ForeColor = Color.FromArgb(150, 220, 255) };
            // If the saved MIDI device is not in the enumerated list, the first device is
            // selected. With an empty list nothing is selected, and CollectSelections then stores
            // an empty string.
            System.Collections.Generic.List<string> midiList = WinMmMidiGrabber.GetMidiInDeviceNames();
            foreach (string m in midiList) cmbMidi.Items.Add(m);
            if (!string.IsNullOrEmpty(curMidi) && cmbMidi.Items.Contains(curMidi)) cmbMidi.SelectedItem = curMidi;
            else if (cmbMidi.Items.Count > 0) cmbMidi.SelectedIndex = 0;

            cmbCh = new ComboBox { Location = new Point(500, 206), Size = new Size(108, 26), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(10, 14, 22), ForeColor = Color.White };
            for (int c = 1; c <= 16; c++) cmbCh.Items.Add("Канал " + c);
            // A stored channel outside 1..16 falls back to channel 1 (index 0).
            if (curCh >= 1 && curCh <= 16) cmbCh.SelectedIndex = curCh - 1; else cmbCh.SelectedIndex = 0;

            // Audio
            Label lblAudioHdr = new Label { Text = "3. Аудиовыход / ASIO драйвер:", Location = new Point(18, 250), AutoSize = true, Font = new Font("Segoe UI", 9.0f, FontStyle.Bold) };
            cmbAudio = new ComboBox { Location = new Point(235, 246), Size = new Size(373, 26), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(10, 14, 22), ForeColor = Color.FromArgb(120, 255, 190) };
            System.Collections.Generic.List<string> audioList = WinMmMidiGrabber.GetAllAudioOutputDevices();
            // Unlike the MIDI list, a saved audio device missing from the enumeration is inserted
            // at the top. This keeps it selectable and selected.
            if (!string.IsNullOrEmpty(curWave) && !audioList.Contains(curWave)) audioList.Insert(0, curWave);
            foreach (string a in audioList) cmbAudio.Items.Add(a);
            if (!string.IsNullOrEmpty(curWave) && cmbAudio.Items.Contains(curWave)) cmbAudio.SelectedItem = curWave;
            else if (cmbAudio.Items.Count > 0) cmbAudio.SelectedIndex = 0;

            Label lblSrBufHdr = new Label { Text = "4. Частота (Hz) и Буфер:", Location = new Point(18, 290), AutoSize = true, Font = new Font("Segoe UI", 9.0f, FontStyle.Bold) };
            cmbSr = new ComboBox { Location = new Point(235, 286), Size = new Size(175, 26), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(10, 14, 22), ForeColor = Color.White };
            cmbSr.Items.AddRange(new object[] { "44100", "48000", "88200", "96000" });
            // The rate is matched by its string form. An unlisted rate falls back to index 0,
            // which is 44100.
            if (cmbSr.Items.Contains(curSr.ToString())) cmbSr.SelectedItem = curSr.ToString(); else cmbSr.SelectedIndex = 0;

            cmbBuf = new ComboBox { Location = new Point(425, 286), Size = new Size(183, 26), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(10, 14, 22), ForeColor = Color.White };
            cmbBuf.Items.AddRange(new object[] { "128", "256", "512", "1024", "2048" });
            // An unlisted buffer size falls back to index 2, which is 512.
            if (cmbBuf.Items.Contains(curBuf.ToString())) cmbBuf.SelectedItem = curBuf.ToString(); else cmbBuf.SelectedIndex = 2;

            lblSavedBanner = new Label { Text = "Нажмите [SAVE], чтобы сохранить настройки сплита, MIDI и аудио (или [SAVE & OK] для сохранения и закрытия).", Location = new Point(18, 326), Size = new Size(590, 24), ForeColor = Color.FromArgb(165, 200, 245), Font = new Font("Segoe UI", 8.8f, FontStyle.Bold) };

            Button btnApply = new Button { Text = "SAVE (СОХРАНИТЬ НАСТРОЙКИ)", Location = new Point(16, 358), Size = new Size(215, 44), BackColor = Color.FromArgb(20, 118, 175), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            Button btnOkClose = new Button { Text = "SAVE && OK (СОХРАНИТЬ И ЗАКРЫТЬ)", Location = new Point(240, 358), Size = new Size(245, 44), BackColor = Color.FromArgb(22, 148, 96), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            Button btnCancelClose = new Button { Text = "Закрыть", Location = new Point(494, 358), Size = new Size(114, 44), BackColor = Color.FromArgb(55, 65, 85), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            Button btnOpenNativeSaviMidi = new Button { Text = "Окно Devices -> MIDI в самом плагине...", Location = new Point(16, 414), Size = new Size(290, 30), BackColor = Color.FromArgb(38, 52, 82), ForeColor = Color.FromArgb(180, 220, 255), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f) };
            Button btnOpenNativeSaviWave = new Button { Text = "Окно Devices -> Wave/ASIO в плагине...", Location = new Point(318, 414), Size = new Size(290, 30), BackColor = Color.FromArgb(38, 52, 82), ForeColor = Color.FromArgb(180, 220, 255), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f) };

            // This saves without closing. The banner quotes SelectedSplitMidi whether or not the
            // split checkbox is on.
            btnApply.Click += delegate {
                CollectSelections();
                if (OnSaveCallback != null) OnSaveCallback();
                lblSavedBanner.Text = "✔ СОХРАНЕНО! Сплит (<= " + SelectedSplitMidi + " " + WinMmMidiGrabber.FormatNoteName(SelectedSplitMidi) + " заблокирован от VST), MIDI и Аудио сохранены!";
                lblSavedBanner.ForeColor = Color.FromArgb(90, 255, 165);
            };

            // This saves and closes. Closing triggers FormClosing, which stops the monitor timer.
            btnOkClose.Click += delegate {
                CollectSelections();
                if (OnSaveCallback != null) OnSaveCallback();
                DialogResult = DialogResult.OK;
                Close();
            };

            // No CollectSelections runs here. The Selected fields keep their last stored values,
            // either from the constructor or from an earlier SAVE click.
            btnCancelClose.Click += delegate {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            // Settings are saved first. Retry together with OpenNativeSaviMidiDialog tells the
            // caller to open the plugin's own MIDI device window.
            btnOpenNativeSaviMidi.Click += delegate {
                CollectSelections();
                if (OnSaveCallback != null) OnSaveCallback();
                OpenNativeSaviMidiDialog = true;
                DialogResult = DialogResult.Retry;
                Close();
            };

            // This mirrors the MIDI button but sets OpenNativeSaviWaveDialog, for the plugin's
            // wave/ASIO device window.
            btnOpenNativeSaviWave.Click += delegate {
                CollectSelections();
                if (OnSaveCallback != null) OnSaveCallback();
                OpenNativeSaviWaveDialog = true;
                DialogResult = DialogResult.Retry;
                Close();
            };

            Controls.Add(pnlSplit);
            Controls.Add(lblMidiHdr); Controls.Add(cmbMidi); Controls.Add(cmbCh);
            Controls.Add(lblAudioHdr); Controls.Add(cmbAudio);
            Controls.Add(lblSrBufHdr); Controls.Add(cmbSr); Controls.Add(cmbBuf);
            Controls.Add(lblSavedBanner);
            Controls.Add(btnApply); Controls.Add(btnOkClose); Controls.Add(btnCancelClose);
            Controls.Add(btnOpenNativeSaviMidi); Controls.Add(btnOpenNativeSaviWave);

            // Live Real-Time Split Monitor Timer (50ms ticks to catch transient notes)
            monitorTimer = new System.Windows.Forms.Timer();
            // A 50 ms interval keeps short key presses visible in the last-note fields between
            // polls.
            monitorTimer.Interval = 50;
            monitorTimer.Tick += delegate {
                // Any exception from reading the process or updating controls is swallowed, so a
                // single failed poll does not stop the timer.
                try {
                    // This returns early for a missing or exited process, so no telemetry is read
                    // from it.
                    if (activeVstProcess == null || activeVstProcess.HasExited) return;
                    WinVstMidiInjector.SplitHookTelemetry t;
                    if (WinVstMidiInjector.ReadSplitHookTelemetry(activeVstProcess, out t)) {
                        // Auto-capture pressed key from VST telemetry buffer if learning is active!
                        if (isLearningSplit && t.LastNoteNumber >= 24 && t.LastNoteNumber <= 84 && t.TotalNotesReceived != learnBaselineNoteCount) {
                            isLearningSplit = false;
                            btnLearnSplit.Text = "Задать клавишей MIDI";
                            btnLearnSplit.BackColor = Color.FromArgb(75, 55, 145);
                            int learnedIdx = t.LastNoteNumber - 24;
                            // This bounds check guards the index against the item count even
                            // though the note range was already checked.
                            if (learnedIdx >= 0 && learnedIdx < cmbSplit.Items.Count) {
                                cmbSplit.SelectedIndex = learnedIdx;
                            }
                        }

                        // A positive HookedOpenCount is shown as active, otherwise the monitor
                        // shows that it is waiting for MIDI.
                        string modeStr = t.HookedOpenCount > 0 ? "АКТИВЕН" : "ОЖИДАНИЕ MIDI";
                        // A negative LastNoteNumber means no note has been seen yet. In that case
                        // only the mode and the current split point are shown.
                        if (t.LastNoteNumber >= 0) {
                            string noteC = WinMmMidiGrabber.FormatNoteName(t.LastNoteNumber);
                            // A non-zero LastNoteWasBlocked marks a left-hand note that the hook
                            // kept from the plugin. The counters after it come straight from the
                            // telemetry.
                            if (t.LastNoteWasBlocked != 0) {
                                lblLiveSplitMonitor.Text = "🛑 ЛЕВАЯ РУКА ЗАБЛОКИРОВАНА ОТ VST: Нота " + noteC + " (" + t.LastNoteNumber + " <= Сплит " + t.SplitPoint + ")" + Environment.NewLine +
                                                           "Фильтр сплита: " + modeStr + " | Заблокировано левой руки: " + t.LeftNotesBlocked + " | Пропущено в VST: " + t.RightNotesPassed;
                                lblLiveSplitMonitor.ForeColor = Color.FromArgb(255, 185, 80);
                            } else {
                                lblLiveSplitMonitor.Text = "✅ ПРАВАЯ РУКА ЗВУЧИТ В VST: Нота " + noteC + " (" + t.LastNoteNumber + " > Сплит " + t.SplitPoint + ")" + Environment.NewLine +
                                                           "Фильтр сплита: " + modeStr + " | Заблокировано левой руки: " + t.LeftNotesBlocked + " | Пропущено в VST: " + t.RightNotesPassed;
                                lblLiveSplitMonitor.ForeColor = Color.FromArgb(100, 255, 175);
                            }
                        } else {
                            lblLiveSplitMonitor.Text = "Фильтр сплита в плагине: " + modeStr + " (Точка отсечения левой руки <= " + t.SplitPoint + " / " + WinMmMidiGrabber.FormatNoteName(t.SplitPoint) + "). Нажмите клавишу на MIDI-клавиатуре!";
                        }
                    }
                } catch { }
            };
            monitorTimer.Start();

            // Stopping and disposing the timer here ensures no tick touches controls after the
            // form closes.
            this.FormClosing += delegate {
                try { monitorTimer.Stop(); monitorTimer.Dispose(); } catch { }
            };
        }

        /// <summary>
        /// This reads the note number in front of the first space of an item built as n + " (" +
        /// name + ")". For example, "54 (...)" yields 54. With no selection it returns 54. A failed
        /// parse would leave 0, because TryParse overwrites val.
        /// </summary>
        private int GetCurrentSelectedSplit() {
            int val = 54;
            if (cmbSplit != null && cmbSplit.SelectedItem != null) {
                string t = cmbSplit.SelectedItem.ToString();
                int spIdx = t.IndexOf(' ');
                if (spIdx > 0) int.TryParse(t.Substring(0, spIdx), out val);
            }
            return val;
        }

        /// <summary>
        /// This copies control state into the public fields that the caller and OnSaveCallback
        /// read. Each combobox has a fallback for when it has no selection.
        /// </summary>
        private void CollectSelections() {
            SelectedSplitEnabled = chkSplitEnabled.Checked;
            SelectedSplitMidi = GetCurrentSelectedSplit();

            SelectedMidiIn = cmbMidi.SelectedItem != null ? cmbMidi.SelectedItem.ToString() : "";
            // With no audio item selected, the stored name falls back to "Microsoft Sound Mapper",
            // not to an empty string as for MIDI.
            SelectedWaveOut = cmbAudio.SelectedItem != null ? cmbAudio.SelectedItem.ToString() : "Microsoft Sound Mapper";
            // These use the same defaults as the constructor: 44100 Hz and a 512 buffer when
            // nothing is selected.
            int.TryParse(cmbSr.SelectedItem != null ? cmbSr.SelectedItem.ToString() : "44100", out SelectedSampleRate);
            int.TryParse(cmbBuf.SelectedItem != null ? cmbBuf.SelectedItem.ToString() : "512", out SelectedBufferSize);
            // The channel index is 0-based, so adding one gives the 1..16 channel that the
            // constructor expects as curCh.
            SelectedMidiChannel = cmbCh.SelectedIndex + 1;
        }
    }
}
