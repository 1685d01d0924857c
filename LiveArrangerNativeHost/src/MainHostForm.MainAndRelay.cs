/*
 * Runs the host's single-instance startup and applies commands pulled from a relay feed, plus the
 * small JSON and query helpers those commands need. Main takes a named mutex: a second copy only
 * sends one local status request and quits, while the first builds the form, runs it, and on close
 * ends helper processes and releases the mutex. OnRelayPullCompleted splits each response into
 * items, handles only items newer than lastRelayId, and sends each by its type to plugin, MIDI,
 * mixer or split-point code. The remaining handlers save selector changes, push split and audio
 * settings to open plugins, and hide the window instead of closing it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace LiveArrangerNativeHost
{
    public partial class MainHostForm : Form
    {
        /// <summary>
        /// Name fragments kept exactly as written, including case and any leading or trailing
        /// space, since each of those characters is part of the entry.
        /// </summary>
        private static readonly string[] VstEffectExclusionKeywords = {
            "eq", "equalizer", "pro-q", "pro-c", "pro-l", "pro-r", "pro-mb", "pro-ds", "pro-g",
            "comp", "compressor", "limiter", "maximizer", "reverb", "valhalla", "delay", "echo",
            "echoboy", "chorus", "flanger", "phaser", "distortion", "saturator", "saturation",
            "decapitator", "black box", "hg-2", "sculpt", "adptr", "neutrino", "neutron", "ozone",
            "rx ", "nectar", "vocalign", "autotune", "auto-tune", "melodyne", "soothe", "gullfoss",
            "smart:eq", "smart:comp", "transient", "shaperbox", "volumeshaper", "timeshaper",
            "filterfreak", "microshift", "alterboy", "crystallizer", "panman", "devil-loc", "radiator",
            "sie-q", "cla-", "puig", "scheps", "maserati", "abbey road", "ssl", "api ", "neve",
            "1176", "la-2a", "la2a", "fairchild", "pultec", "maag", "shadow hills", "distressor",
            "townhouse", "bx_", "brainworx", "spl ", "elysia", "lindell", "unfiltered", "guitar rig",
            "amplitube", "archetype", "bias fx", "helix", "th-u", "trackspacer", "kickstart",
            "lfo tool", "lfotool", "portal", "thermal", "movement", "rc-20", "retro color",
            "snap heap", "multipass", "infiltrator", "artillery", "effectrix", "looperator", "turnado",
            "wow2", "fabfilter", "waveshell", "soundtoys", "eventide", "lexicon", "altiverb",
            "replika", "supercharger", "driver", "freak", "bite", "dirt", "flair", "phassis",
            "choral", "raum", "ott", "camelcrusher", "sausage", "span", "youlean", "loudness",
            "insight", "paz", "metric", "wider", "imager", "doubler", "deesser", "de-esser",
            "gate", "expander", "filter", "volcano", "timeless", "saturn", "simplon", "micro",
            "one", "h-delay", "h-comp", "h-reverb", "h-eq", "rverb", "rcomp", "req", "rvox", "rbass",
            "maxx", "l1", "l2", "l3", "c1", "c4", "c6", "q10", "s1", "API-", "VEQ", "VComp",
            " Puig", "Manny", "JJP", "Kramer", "Aphex", " PuigTec"
        };

        private static readonly string[] KnownVstInstrumentWhitelist = {
            "nexus","kontakt","omnisphere","keyscape","trilian","serum","spire","sylenth",
            "diva","repro","hive","zebra","halion","groove agent","padshop","retrologue",
            "korg","m1","wavestation","triton","kronos","roland","zenology","jv-1080",
            "xv-5080","pianoteq","addictive keys","addictive drums","ezdrummer","superior drummer",
            "ezkeys","ezbass","modo bass","modo drum","sampletank","philharmonik","hammond",
            "b-3x","ample","vital","phase plant","pigments","analog lab","mini v","prophet",
            "jup-8","cs-80","dx7","emulator","solina","wurli","stage-73","clavinet","mellotron",
            "battery","massive","fm8","absynth","reaktor","avenger","dune","electra",
            "gladiator","icarus","nemesis","rayblaster","saurus","ANA 2","subboombass",
            "predator","blue","lush","swarplug","ethno","xhip","surge","dexed","ob-xd"
        };

        private static DateTime lastPluginOpenTime = DateTime.MinValue;
        private static readonly object openPluginLock = new object();
        /// <summary>
        /// Created in Main and held for the life of the process, then released in the FormClosed
        /// handler.
        /// </summary>
        private static Mutex singleInstanceMutex = null;

        [STAThread]
        public static void Main()
        {
            bool isNewInstance = false;
            try
            {
                // The initial-owner flag plus isNewInstance tells whether this process created the
                // mutex; the Local prefix limits the name to the current session.
                singleInstanceMutex = new Mutex(true, "Local\\LiveArrangerAudioHost_SingleInstance_v1", out isNewInstance);
                // A second instance pings the running one over its local port and exits without
                // showing a form; any failure of that request is ignored.
                if (!isNewInstance)
                {
                    try
                    {
                        using (WebClient wc = new WebClient())
                        {
                            // The tick count makes each request URL differ between calls.
                            wc.DownloadString("http://127.0.0.1:18881/status?refresh=" + DateTime.UtcNow.Ticks);
                        }
                    }
                    catch { }
                    return;
                }
            }
            catch { }

            try
            {
                // Wrapped in its own try so an unsupported protocol value or connection setting
                // can't stop startup.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                ServicePointManager.DefaultConnectionLimit = 64;
            }
            catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainHostForm hostForm = new MainHostForm();
            // Runs once the form really closes, which OnFormClosing allows only when
            // allowProcessExit is set or the close isn't user-initiated; it kills every
            // LiveArrangerVstHost process, releases the mutex and exits.
            hostForm.FormClosed += delegate {
                try { foreach (Process p in Process.GetProcessesByName("LiveArrangerVstHost")) { try { p.Kill(); } catch { } } } catch { }
                try { if (singleInstanceMutex != null) singleInstanceMutex.ReleaseMutex(); } catch { }
                Environment.Exit(0);
            };
            Application.Run(hostForm);
            // Reached if the message loop returns without the FormClosed handler having exited the
            // process.
            Environment.Exit(0);
        }

        private void OnRelayPullCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // Cleared first so the next pull can start whatever this response holds.
            relayBusy = false;
            // A failed, cancelled or empty pull flips useAltRelayUrl, so the next pull goes to the
            // other relay address.
            if (e.Error != null || e.Cancelled || string.IsNullOrEmpty(e.Result))
            {
                useAltRelayUrl = !useAltRelayUrl;
                return;
            }

            string q = "\"";
            string res = e.Result;

            // An HTML page in place of JSON counts as a failure and flips the address too.
            if (res.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                useAltRelayUrl = !useAltRelayUrl;
                return;
            }

            string itemsOpen = q + "items" + q + ":[";
            string itemsEmpty = q + "items" + q + ":[]";
            // Without an items array, or with an empty one, there is nothing to do and the address
            // stays as it is.
            if (res.IndexOf(itemsOpen) < 0 || res.IndexOf(itemsEmpty) >= 0)
            {
                return;
            }

            try
            {
                int pos = 0;
                // Each item is expected to begin with its id key directly after the opening brace,
                // e.g. {"id":12,...}.
                string objTag = "{" + q + "id" + q + ":";
                while ((pos = res.IndexOf(objTag, pos)) >= 0)
                {
                    // The item ends at the first '}' outside a string: a payload may hold braces.
                    int endBrace = -1;
                    bool inString = false;
                    for (int i = pos; i < res.Length && endBrace < 0; i++)
                    {
                        // Skips the character after a backslash, so an escaped quote doesn't
                        // toggle inString.
                        if (res[i] == '\\') i++;
                        else if (res[i] == '"') inString = !inString;
                        else if (res[i] == '}' && !inString) endBrace = i;
                    }
                    // An item with no closing brace ends the scan; anything after it in the
                    // response is dropped.
                    if (endBrace < 0) break;
                    string itemObj = res.Substring(pos, endBrace - pos + 1);

                    long itemId = ExtractJsonLong(itemObj, "id");
                    // Only ids above the last handled one run, so items repeated in later pulls
                    // are skipped; with lastRelayId 5 and items 5 and 6, only 6 runs and
                    // lastRelayId becomes 6.
                    if (itemId > lastRelayId)
                    {
                        lastRelayId = itemId;
                        string type = ExtractJsonString(itemObj, "type");
                        string payload = ExtractJsonString(itemObj, "payload");
                        string pName = ExtractJsonString(itemObj, "pluginName");
                        string cKey = ExtractJsonString(itemObj, "channelKey");

                        // Relay opens pass an empty final argument, unlike the list handlers,
                        // which also fix the channel key to RIGHT1.
                        if (type == "OPEN") { OpenVstPlugin(payload, pName, cKey, ""); }
                        else if (type == "CLOSE") { CloseVstPluginForChannel(string.IsNullOrEmpty(cKey) ? payload : cKey); }
                        else if (type == "MIDI") { ProcessMidiBatch(payload); }
                        else if (type == "MIXER") { ApplyMixerStatePayload(payload); }
                        else if (type == "SCALER_MAP")
                        {
                            WinVstMidiInjector.UpdateAllScalerTables(payload);
                        }
                        else if (type == "SPLIT")
                        {
                            int splitVal;
                            if (int.TryParse(payload, out splitVal))
                            {
                                // Clamped to 24..96, so a payload of 120 becomes 96 and 10 becomes
                                // 24; the static value is set first so the hook update, save and
                                // menu refresh all see it.
                                WinMmMidiGrabber.CurrentSplitMidi = Math.Max(24, Math.Min(96, splitVal));
                                WinVstMidiInjector.UpdateAllSplitHooks(WinMmMidiGrabber.SplitFilterEnabled, WinMmMidiGrabber.CurrentSplitMidi);
                                SavePersistentAudioMidiConfig();
                                PopulateAudioAndMidiSelectors();
                                RefreshAllOpenPluginFrameMenus();
                            }
                        }
                    }
                    // Scanning continues after this item's brace whether or not it was handled.
                    pos = endBrace + 1;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first pair whose name matches exactly, with '+' read as a space and
        /// percent-escapes decoded; e.g. "?name=My+Synth" gives "My Synth" for key "name".
        /// </summary>
        private static string ExtractQueryParam(string url, string key)
        {
            int qIdx = url.IndexOf('?');
            if (qIdx < 0) return "";
            string[] pairs = url.Substring(qIdx + 1).Split('&');
            foreach (string p in pairs)
            {
                string[] kv = p.Split('=');
                // A value that itself holds '=' splits into more than two parts and is passed
                // over, as is a bare name with no '='.
                if (kv.Length == 2 && kv[0] == key)
                {
                    return Uri.UnescapeDataString(kv[1].Replace("+", " "));
                }
            }
            return "";
        }

        /// <summary>
        /// Reads only the digits right after "key": with no space, so "id":42, gives 42; a missing
        /// key, a leading space or sign, or a number too big for long all give 0.
        /// </summary>
        private static long ExtractJsonLong(string obj, string key)
        {
            string q = "\"";
            string kTok = q + key + q + ":";
            int idx = obj.IndexOf(kTok);
            if (idx < 0) return 0;
            idx += kTok.Length;
            int end = idx;
            while (end < obj.Length && char.IsDigit(obj[end])) end++;
            long val = 0;
            long.TryParse(obj.Substring(idx, end - idx), out val);
            return val;
        }

        /// <summary>
        /// Reads the string value that follows "key":" with no space before the quote, stopping at
        /// the first unescaped quote or at the end of the text.
        /// </summary>
        private static string ExtractJsonString(string obj, string key)
        {
            string q = "\"";
            string kTok = q + key + q + ":" + q;
            int idx = obj.IndexOf(kTok);
            if (idx < 0) return "";
            idx += kTok.Length;
            StringBuilder sb = new StringBuilder();
            while (idx < obj.Length)
            {
                if (obj[idx] == '\\' && idx + 1 < obj.Length)
                {
                    sb.Append(obj[idx + 1]);
                    idx += 2;
                    continue;
                }
                if (obj[idx] == '"') break;
                sb.Append(obj[idx]);
                idx++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rewrites one string value in place inside the master config text and leaves everything
        /// else in the file as it is; nothing happens if the file doesn't exist, and every error is
        /// swallowed.
        /// </summary>
        private static void UpdateMasterConfigPathField(string fieldName, string newPathVal)
        {
            try
            {
                string cfgFolder = GetWorkspacePath("Config");
                if (!Directory.Exists(cfgFolder)) Directory.CreateDirectory(cfgFolder);
                string masterPath = Path.Combine(cfgFolder, "LiveArranger_MasterConfig.json");
                if (File.Exists(masterPath))
                {
                    string rawJson = File.ReadAllText(masterPath, Encoding.UTF8);
                    string q = "\"";
                    string escPath = EscapeJson(newPathVal);
                    string searchPattern = q + fieldName + q;
                    // Takes the first occurrence of the quoted field name anywhere in the text.
                    int idx = rawJson.IndexOf(searchPattern, StringComparison.Ordinal);
                    if (idx >= 0)
                    {
                        int colonIdx = rawJson.IndexOf(':', idx + searchPattern.Length);
                        if (colonIdx > 0)
                        {
                            // The value is taken to start at the first quote after the colon; e.g.
                            // "VstDir":"C:\\Old" with a new value of C:\New becomes
                            // "VstDir":"C:\\New".
                            int firstQuote = rawJson.IndexOf('"', colonIdx + 1);
                            if (firstQuote > 0)
                            {
                                int valEnd = firstQuote + 1;
                                while (valEnd < rawJson.Length)
                                {
                                    // An escape takes the character after it, so "C:\\" still ends at its quote.
                                    if (rawJson[valEnd] == '\\') { valEnd += 2; continue; }
                                    if (rawJson[valEnd] == '"') break;
                                    valEnd++;
                                }
                                // An unterminated value runs past the end, and the file is then
                                // left untouched.
                                if (valEnd < rawJson.Length)
                                {
                                    rawJson = rawJson.Substring(0, firstQuote + 1) + escPath + rawJson.Substring(valEnd);
                                    File.WriteAllText(masterPath, rawJson, Encoding.UTF8);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped so the backslashes added for quotes
        /// aren't doubled again; CR and LF are dropped rather than escaped.
        /// </summary>
        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Accepts a server certificate only when the TLS check reports no policy errors.
        /// </summary>
        private static bool ValidateCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        private void OnMidiNoteEvent(int pitch, int vel, bool isNoteOn)
        {
            string noteName = WinMmMidiGrabber.FormatNoteName(pitch);
            // A note counts as left hand when the split filter is on and the pitch is at or below
            // the split; with split 54, pitch 54 is left and 55 is right.
            bool isLeft = WinMmMidiGrabber.SplitFilterEnabled && (pitch <= WinMmMidiGrabber.CurrentSplitMidi);
            if (this.InvokeRequired)
            {
                Action act = delegate {
                    if (isLeft)
                    {
                        lblMidiLed.Text = "🎹 ЛЕВАЯ РУКА (АККОРД СТИЛЯ): " + noteName + " [" + pitch + "] (vel=" + vel + ") -> СТИЛЬ";
                        lblMidiLed.ForeColor = Color.FromArgb(255, 205, 110);
                    }
                    else { lblMidiLed.Text = "🎹 ПРАВАЯ РУКА (СОЛО): " + noteName + " [" + pitch + "] (vel=" + vel + ") -> RIGHT 1"; lblMidiLed.ForeColor = Color.FromArgb(110, 255, 175); }
                };
                // BeginInvoke queues the label update on the UI thread without waiting for it, so
                // the MIDI callback isn't held up.
                this.BeginInvoke(act);
            }
        }


        /// <summary>
        /// Saves first, then pushes the current split state to every injector and reloads audio in
        /// the open plugins.
        /// </summary>
        private void OnAnySelectorChanged(object s, EventArgs e) { SavePersistentAudioMidiConfig(); WinVstMidiInjector.UpdateAllSplitHooks(WinMmMidiGrabber.SplitFilterEnabled, WinMmMidiGrabber.CurrentSplitMidi); ApplyAndReloadOpenVstAudio(); }

        private void OnGlobalSettingsClick(object s, EventArgs e)
        {
            OpenPluginSettingsDialogModal();
        }

        /// <summary>
        /// The isPopulatingSelectors guard keeps selector filling in code from saving and reloading
        /// audio.
        /// </summary>
        private void OnWaveOutChanged(object sender, EventArgs e) { if (isPopulatingSelectors || cmbWaveOut.SelectedItem == null) return; savedWaveOutDevice = cmbWaveOut.SelectedItem.ToString(); SavePersistentAudioMidiConfig(); ApplyAndReloadOpenVstAudio(); }
        /// <summary>
        /// A non-numeric item leaves savedSampleRate at 0 because TryParse sets it on failure;
        /// unlike an output change, open plugin audio isn't reloaded here.
        /// </summary>
        private void OnSampleRateChanged(object sender, EventArgs e) { if (isPopulatingSelectors || cmbSampleRate.SelectedItem == null) return; int.TryParse(cmbSampleRate.SelectedItem.ToString(), out savedSampleRate); SavePersistentAudioMidiConfig(); DisableSaviDirectHardwareMidi(); Log("[AUDIO] Sample Rate saved: " + savedSampleRate + " Hz"); }
        /// <summary>
        /// Follows the sample-rate handler: a non-numeric item stores 0, and open plugin audio
        /// isn't reloaded.
        /// </summary>
        private void OnBufferSizeChanged(object sender, EventArgs e) { if (isPopulatingSelectors || cmbBufferSize.SelectedItem == null) return; int.TryParse(cmbBufferSize.SelectedItem.ToString(), out savedBufferSize); SavePersistentAudioMidiConfig(); DisableSaviDirectHardwareMidi(); Log("[AUDIO] Buffer Size saved: " + savedBufferSize + " samples"); }
        private void OnMidiInChanged(object sender, EventArgs e)
        {
            if (isPopulatingSelectors || cmbMidiIn.SelectedItem == null) return;
            savedMidiInDevice = cmbMidiIn.SelectedItem.ToString();
            // The grabber's filter is updated before the save and reload so both use the new
            // device.
            WinMmMidiGrabber.SelectedHardwareMidiInFilter = savedMidiInDevice;
            SavePersistentAudioMidiConfig();
            ApplyAndReloadOpenVstAudio();
            Log("[MIDI IN] Saved & applied MIDI input (Right Hand > Split only): " + savedMidiInDevice);
        }
        /// <summary>
        /// Parses the number before the first space of the item text, e.g. "54 (F#3)" gives 54;
        /// text with no space or a non-numeric lead changes nothing, and this value isn't clamped
        /// the way relay SPLIT values are.
        /// </summary>
        private void OnSplitMidiChanged(object sender, EventArgs e) { if (isPopulatingSelectors || cmbSplitMidi.SelectedItem == null) return; string sel = cmbSplitMidi.SelectedItem.ToString(); int val = 54; int sp = sel.IndexOf(' '); if (sp > 0 && int.TryParse(sel.Substring(0, sp), out val)) { WinMmMidiGrabber.CurrentSplitMidi = val; WinVstMidiInjector.UpdateAllSplitHooks(WinMmMidiGrabber.SplitFilterEnabled, val); SavePersistentAudioMidiConfig(); DisableSaviDirectHardwareMidi(); RefreshAllOpenPluginFrameMenus(); Log("[MIDI SPLIT SAVED] Левая рука <= " + val + " (" + WinMmMidiGrabber.FormatNoteName(val) + ") заблокирована от VST плагина!"); } }
        /// <summary>
        /// The channel is clamped to 1..16, so 0 becomes 1 and 20 becomes 16.
        /// </summary>
        private void OnMidiChannelChanged(object sender, EventArgs e) { if (isPopulatingSelectors || cmbMidiCh.SelectedItem == null) return; int chVal = 1; if (int.TryParse(cmbMidiCh.SelectedItem.ToString(), out chVal)) { WinMmMidiGrabber.CurrentMidiChannel = Math.Max(1, Math.Min(16, chVal)); SavePersistentAudioMidiConfig(); Log("[MIDI CH] VST MIDI Channel set to Ch " + WinMmMidiGrabber.CurrentMidiChannel); } }

        /// <summary>
        /// Opens the selected list item on the RIGHT1 channel key with an empty final argument;
        /// nothing happens with no selection.
        /// </summary>
        private void OnOpenClick(object s, EventArgs e) { PluginItem sel = lstPlugins.SelectedItem as PluginItem; if (sel != null) OpenVstPlugin(sel.FilePath, sel.Name, "RIGHT1", ""); }
        /// <summary>
        /// A folder already in vstDirs is only logged; a new one is saved and then triggers a scan
        /// with false passed in, where the Scan button passes true.
        /// </summary>
        private void OnAddFolderClick(object sender, EventArgs e) { using (FolderBrowserDialog dlg = new FolderBrowserDialog()) { dlg.Description = "Выберите папку с VST3 или VST2 инструментами (.vst3 / .dll)"; if (dlg.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(dlg.SelectedPath)) { string p = dlg.SelectedPath.Trim(); if (!vstDirs.Contains(p)) { vstDirs.Add(p); SavePersistentAudioMidiConfig(); Log("[FOLDER ADDED] Добавлена новая папка: " + p); ScanVstFolders(false); } else { Log("[INFO] Папка уже в списке: " + p); } } } }
        private void OnManageFoldersClick(object sender, EventArgs e) { ShowManageFoldersDialog(); }
        private void OnScanClick(object s, EventArgs e) { ScanVstFolders(true); }
        private void OnSettingsClick(object s, EventArgs e) { OpenPluginSettingsDialogModal(); }
        private void OnSearchChanged(object s, EventArgs e) { FilterPluginList(); }
        private void OnPluginDoubleClick(object s, EventArgs e) { PluginItem sel = lstPlugins.SelectedItem as PluginItem; if (sel != null) OpenVstPlugin(sel.FilePath, sel.Name, "RIGHT1", ""); }

        /// <summary>
        /// Clears allowFormVisible and leaves the taskbar, so the process keeps running in the
        /// background.
        /// </summary>
        private void OnHideClick(object s, EventArgs e) { allowFormVisible = false; ShowInTaskbar = false; this.Hide(); }

        /// <summary>
        /// A user close with allowProcessExit unset is cancelled and turned into a hide; any other
        /// close goes ahead and reaches the FormClosed handler set in Main.
        /// </summary>
        private void OnFormClosing(object senderObj, FormClosingEventArgs eArgs) { if (!allowProcessExit && eArgs.CloseReason == CloseReason.UserClosing) { eArgs.Cancel = true; allowFormVisible = false; ShowInTaskbar = false; this.Hide(); } }
    }
}
