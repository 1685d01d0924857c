using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static LiveArrangerNativeHost.Tests.HostFixture;

namespace LiveArrangerNativeHost.Tests
{
    /// <summary>The host alone (test pipe servers stand where plugin hosts would be).</summary>
    [Collection("host")]
    public class HostAloneTests
    {
        readonly HostFixture h;
        public HostAloneTests(HostFixture h) { this.h = h; }

        [Fact]
        public void Main_starts_hidden_host_that_answers_state_request()
        {
            var s = h.GetJson("/host-audio-midi-state");
            Assert.Equal(true, s["ok"]);
            Assert.InRange((int)s["currentSplitMidi"], 24, 96);
            Assert.Contains("WEB_MIDI (Только через Браузер)", ((object[])s["midiInDevices"]).Cast<string>());
            Assert.NotEmpty((object[])s["waveOutDevices"]);
            Assert.False(h.VisibleAtStart);
        }

        [Fact]
        public void Added_folder_is_scanned_listing_instruments_but_not_effects_without_plugin_host()
        {
            h.RemoveStandIn(); // the host's own scan (with its effect filter) runs only without it
            string dir = h.PluginFolder("scan-" + Guid.NewGuid().ToString("N").Substring(0, 6),
                "FabFilter Pro-Q 3.vst3", "Valhalla VintageVerb.vst3", "Patchwork.vst3", "Patchwork Synth.vst3",
                "Synths/Orbit Strings.vst3", "Synths/Orbit Strings.vst3/Contents/Inner.vst3", "Keys Piano.vst3|file");

            var r = h.GetJson("/apply-host-settings?addVstDir=" + Q(dir));

            Assert.Equal(true, r["ok"]);
            Assert.Contains(dir, ((object[])h.GetJson("/host-audio-midi-state")["vstDirs"]).Cast<string>());
            var listed = h.ScanList().Where(p => ((string)p["filePath"]).StartsWith(dir + "/")).ToList();
            Assert.Equal(new[] { "Keys Piano", "Orbit Strings", "Patchwork Synth" }, listed.Select(p => (string)p["name"]).OrderBy(n => n));
            Assert.Equal(Path.Combine(dir, "Synths", "Orbit Strings.vst3"), listed.Single(p => (string)p["name"] == "Orbit Strings")["filePath"]);
            h.EnsureStandIn();
        }

        [Fact]
        public void Split_request_sets_point_and_filter_that_state_shows_and_config_keeps()
        {
            h.Get("/split?midi=62&enabled=1");
            var s = h.GetJson("/host-audio-midi-state");
            Assert.Equal(62, s["currentSplitMidi"]);
            Assert.Equal(true, s["currentSplitEnabled"]);

            h.Get("/split?enabled=false"); // only the filter changes
            s = h.GetJson("/host-audio-midi-state");
            Assert.Equal(62, s["currentSplitMidi"]);
            Assert.Equal(false, s["currentSplitEnabled"]);

            h.Get("/split?midi=200"); // clamped to 24..96
            Assert.Equal(96, h.GetJson("/host-audio-midi-state")["currentSplitMidi"]);
            string cfg = File.ReadAllText(Path.Combine(h.AppDir, "host_audio_midi.cfg"));
            Assert.Contains("SPLIT=96", cfg);
            Assert.Contains("SPLIT_ENABLED=0", cfg);
        }

        static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

        string ConfigDir { get { return Path.Combine(h.Home, "Live Arranger Studio", "Config"); } }

        [Fact]
        public void Config_file_written_from_base64_body_or_param_is_read_back_from_workspace()
        {
            string one = "{\"song\":\"Ünïcode ♪\",\"tempo\":120}", two = "{\"b\":[1,2,3]}";

            Assert.Equal(true, Json(h.Post("/write-config-file?name=t1.json", B64(one)))["ok"]);
            Assert.Equal(true, h.GetJson("/write-config-file?name=t2.json&b64=" + Q(B64(two)))["ok"]);

            Assert.Equal(one, File.ReadAllText(Path.Combine(ConfigDir, "t1.json")));
            Assert.Equal(one, h.Get("/read-config-file?name=t1.json"));
            Assert.Equal(two, h.Get("/read-config-file?name=t2.json"));
        }

        [Fact]
        public void Config_file_requests_refuse_bad_base64_report_missing_files_and_stay_in_config()
        {
            Assert.Equal(false, h.GetJson("/write-config-file?name=bad.json&b64=%21%21not-base64")["ok"]);
            Assert.Equal(false, h.GetJson("/write-config-file?name=none.json")["ok"]);
            Assert.False(File.Exists(Path.Combine(ConfigDir, "bad.json")));
            Assert.False(File.Exists(Path.Combine(ConfigDir, "none.json")));

            var missing = h.GetJson("/read-config-file?name=never-written.json");
            Assert.Equal(true, missing["empty"]);

            h.Get("/write-config-file?name=" + Q("../escape.json") + "&b64=" + Q(B64("{}")));
            Assert.False(File.Exists(Path.Combine(h.Home, "Live Arranger Studio", "escape.json")));
            Assert.True(File.Exists(Path.Combine(ConfigDir, ".._escape.json")));
        }

        [Fact]
        public void Midi_request_writes_note_bytes_to_the_named_channel_pipe()
        {
            using (var tap = new PipeTap("T3MIDI"))
            {
                h.Get("/midi?notes=100:2:90:t3midi,100:2:0:T3MIDI"); // note 100 is above any split

                Assert.True(tap.WaitFor("92 64 5A 82 64 00"), "got: " + tap.Hex);
            }
        }

        void ResetCcCache(string ch)
        {
            WinVstMidiInjector.lastSentMidiVol.Remove(ch);
            WinVstMidiInjector.lastSentMidiPan.Remove(ch);
        }

        string Cc { get { return (0xB0 | (WinMmMidiGrabber.CurrentMidiChannel - 1)).ToString("X2"); } }

        [Fact]
        public void Mixer_request_sends_volume_and_pan_ccs_to_channel_pipe_only_when_they_change()
        {
            h.Close("RIGHT2");
            ResetCcCache("RIGHT2");
            using (var tap = new PipeTap("RIGHT2"))
            {
                string first = Cc + " 07 64 " + Cc + " 0A 20";
                h.Get("/mixer?r1=1:108:0&r2=1:100:-32&m=100");
                Assert.True(tap.WaitFor(first), "got: " + tap.Hex);

                h.Get("/mixer?r1=1:108:0&r2=1:100:-32&m=100"); // same values: nothing
                Thread.Sleep(400);
                Assert.Equal(first, tap.Hex);

                h.Get("/mixer?r1=1:108:0&r2=1:100:10&m=100"); // pan only
                Assert.True(tap.WaitFor(Cc + " 0A 4A"), "got: " + tap.Hex);
                Thread.Sleep(300);
                Assert.Equal(first + " " + Cc + " 0A 4A", tap.Hex);
            }
        }

        [Fact]
        public void Muted_or_zero_fader_channel_gets_all_notes_off_once_and_only_note_offs()
        {
            h.Close("RIGHT2");
            using (var tap = new PipeTap("RIGHT2"))
            {
                h.Get("/mixer?r1=1:108:0&r2=1:100:0&m=100");
                h.Get("/mixer?r1=1:108:0&r2=0:100:0&m=100"); // mute
                h.Get("/mixer?r1=1:108:0&r2=0:100:0&m=100");
                h.Get("/midi?notes=101:0:100:RIGHT2,101:0:0:RIGHT2");
                Assert.True(tap.WaitFor("80 65 00"), "got: " + tap.Hex);
                h.Get("/mixer?r1=1:108:0&r2=1:0:0&m=100"); // audible, fader 0
                h.Get("/midi?notes=102:0:100:RIGHT2");
                h.Get("/mixer?r1=1:108:0&r2=1:100:0&m=100");
                h.Get("/midi?notes=103:0:100:RIGHT2,103:0:0:RIGHT2");
                Assert.True(tap.WaitFor("90 67 64 80 67 00"), "got: " + tap.Hex);

                string got = tap.Hex;
                Assert.Equal(1, PipeTap.Count(got, "B0 7B 00"));
                Assert.Contains(Cc + " 07 00", got);
                Assert.DoesNotContain("90 65", got);
                Assert.DoesNotContain("90 66", got);
            }
        }

        [Fact]
        public void Split_and_midi_button_opens_the_settings_dialog_whose_save_reaches_state_and_config()
        {
            var button = h.Field<Button>("btnSplitMidiSettings");
            int channel = (int)h.GetJson("/host-audio-midi-state")["currentMidiChannel"];
            h.Get("/show-host-monitor");
            try
            {
                Assert.True(WaitUntil(() => h.OnUi(() => button.CanSelect)), "monitor not shown");
                h.Form.BeginInvoke(new Action(() => button.PerformClick()));
                PluginMidiAudioSettingsDialog dlg = null;
                Assert.True(WaitUntil(() => (dlg = h.OnUi(() => Application.OpenForms.OfType<PluginMidiAudioSettingsDialog>().FirstOrDefault())) != null, 10000), "no dialog");
                Func<string, object> control = n => typeof(PluginMidiAudioSettingsDialog).GetField(n, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dlg);
                h.OnUi(() =>
                {
                    ((ComboBox)control("cmbSr")).SelectedItem = "96000";
                    ((ComboBox)control("cmbBuf")).SelectedItem = "1024";
                    ((ComboBox)control("cmbSplit")).SelectedIndex = 50 - 24;
                    ((CheckBox)control("chkSplitEnabled")).Checked = true;
                    ((ComboBox)control("cmbCh")).SelectedIndex = 2;
                    dlg.Controls.OfType<Button>().Single(b => b.Text.StartsWith("SAVE && OK")).PerformClick();
                });
                Assert.True(WaitUntil(() => !h.Field<bool>("isSettingsDialogOpen")), "dialog still open");

                var s = h.GetJson("/host-audio-midi-state");
                Assert.Equal(new object[] { 96000, 1024, 50, true, 3 },
                    new[] { s["currentSampleRate"], s["currentBufferSize"], s["currentSplitMidi"], s["currentSplitEnabled"], s["currentMidiChannel"] });
                string cfg = File.ReadAllText(Path.Combine(h.AppDir, "host_audio_midi.cfg"));
                foreach (string line in new[] { "SAMPLERATE=96000", "BUFFERSIZE=1024", "SPLIT=50", "SPLIT_ENABLED=1", "MIDICH=3" })
                    Assert.Contains(line, cfg);
            }
            finally
            {
                h.Get("/hide-host-monitor");
                h.Get("/apply-host-settings?midiCh=" + channel + "&splitEnabled=0");
            }
        }

        [Fact]
        public void Monitor_is_shown_and_hidden_on_request_and_stays_hidden_otherwise()
        {
            Func<bool> visible = () => h.OnUi(() => h.Form.Visible);
            h.Get("/hide-host-monitor");
            Assert.True(WaitUntil(() => !visible()));

            h.OnUi(() => h.Form.Show());
            Assert.False(visible());

            h.Get("/show-host-monitor");
            Assert.True(WaitUntil(visible), "not shown");
            h.Get("/hide-host-monitor");
            Assert.True(WaitUntil(() => !visible()), "not hidden");
        }
    }
}
