using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    /// <summary>The host with the plugin host stand-in in appDir.</summary>
    [Collection("host")]
    public class PluginHostTests
    {
        readonly HostFixture h;
        public PluginHostTests(HostFixture h) { this.h = h; }

        const uint MIM_DATA = 0x3C3, MIM_OPEN = 0x3C1;

        string PluginPath(string plugin) { return Path.Combine(h.Instruments(), plugin + ".vst3"); }

        Dictionary<string, object> Status(string ch) { return Obj(Obj(h.GetJson("/vst-live-status")["channels"])[ch]); }

        void Audible() { h.Get("/mixer?r1=1:108:0&r2=1:57:0&m=100"); }

        string Cc { get { return (0xB0 | (WinMmMidiGrabber.CurrentMidiChannel - 1)).ToString("X2"); } }

        void AssertRuns(string ch, string path)
        {
            Process p = null;
            Assert.True(WaitUntil(() => (p = h.ChannelProcess(ch)) != null && CmdLine(p.Id).Contains("--plugin " + path + " --channel " + ch), 10000),
                "no plugin host for " + path + " on " + ch);
        }

        /// <summary>Clicks need a visible monitor: a hidden button cannot be clicked.</summary>
        void WithMonitorShown(Control c, Action onUi)
        {
            h.Get("/show-host-monitor");
            try
            {
                Assert.True(WaitUntil(() => h.OnUi(() => c.CanSelect)), "monitor not shown");
                h.OnUi(onUi);
            }
            finally { h.Get("/hide-host-monitor"); }
        }

        static void Select(ListBox lst, string name) { lst.SelectedItem = lst.Items.Cast<PluginItem>().First(p => p.Name == name); }

        [Fact]
        public void Open_button_and_list_double_click_open_the_selected_plugin_on_RIGHT1()
        {
            string dir = h.Instruments();
            var lst = h.Field<ListBox>("lstPlugins");
            var open = h.Field<Button>("btnOpenSelected");
            h.Close("RIGHT1");

            WithMonitorShown(open, () => { Select(lst, "Warm Piano"); open.PerformClick(); });
            AssertRuns("RIGHT1", Path.Combine(dir, "Warm Piano.vst3"));

            h.Close("RIGHT1");
            MethodInfo dbl = typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic);
            h.OnUi(() => { Select(lst, "Glass Bells"); dbl.Invoke(lst, new object[] { EventArgs.Empty }); });
            AssertRuns("RIGHT1", Path.Combine(dir, "Glass Bells.vst3"));
        }

        [Fact]
        public void Open_request_starts_plugin_host_for_the_channel_and_close_ends_it()
        {
            h.Close("RIGHT1");
            Process p = h.Open("RIGHT1", "Nova Lead");

            Assert.Contains("--channel RIGHT1", CmdLine(p.Id));
            Assert.Equal(true, Status("RIGHT1")["running"]);
            Assert.Equal("Nova Lead", Status("RIGHT1")["pluginName"]);

            h.Get("/close?ch=RIGHT1");
            Assert.True(WaitUntil(() => p.HasExited), "plugin host still running");
            Assert.Equal(false, Status("RIGHT1")["running"]);
        }

        [Fact]
        public void Reopening_the_running_plugin_keeps_its_process_while_another_plugin_replaces_it()
        {
            h.Close("RIGHT1");
            Process first = h.Open("RIGHT1", "Nova Lead");
            Thread.Sleep(300); // past the per-channel 250 ms debounce

            h.Get("/open?file=" + Q(PluginPath("Nova Lead")) + "&name=Nova%20Lead&ch=RIGHT1");
            Thread.Sleep(1000);
            Assert.False(first.HasExited);
            Assert.Equal(first.Id, h.ChannelProcess("RIGHT1").Id);
            Assert.Single(h.OwnPluginHosts("--channel RIGHT1"));

            Process second = h.Open("RIGHT1", "Warm Piano");
            Assert.NotEqual(first.Id, second.Id);
            Assert.True(WaitUntil(() => first.HasExited), "replaced plugin host still running");
        }

        [Fact]
        public void Open_with_state_hands_the_state_to_the_plugin_host_and_capture_returns_it()
        {
            h.Close("RIGHT2");
            byte[] state = Encoding.UTF8.GetBytes("state " + Guid.NewGuid()).Concat(new byte[] { 0, 1, 0xFE, 0xFF }).ToArray();
            string b64 = Convert.ToBase64String(state);
            int mark = h.Log("RIGHT2").Count;

            var r = Json(h.Post("/open-vst-with-state?file=" + Q(PluginPath("Warm Piano")) + "&name=Warm%20Piano&ch=right2", b64));

            Assert.Equal("RIGHT2", r["channel"]);
            Assert.True(h.WaitForLog("RIGHT2", mark, "STATE LOADED " + state.Length + " bytes", 10000), "state not loaded");
            Assert.Contains("--state-file", CmdLine(h.ChannelProcess("RIGHT2").Id));
            h.WaitReachable("RIGHT2");
            Assert.Equal(b64, Obj(Obj(h.GetJson("/capture-vst-states")["states"])["RIGHT2"])["stateBase64"]);
        }

        [Fact]
        public void Rescan_button_runs_the_plugin_host_scan_and_lists_its_result()
        {
            string dir = h.Instruments();
            string json = Path.Combine(h.AppDir, "vst3_scan_result.json");
            File.Delete(json);
            var rescan = h.Field<Button>("btnRescan");

            WithMonitorShown(rescan, () => rescan.PerformClick());

            Assert.True(File.Exists(json), "no scan result");
            Assert.Contains(Path.Combine(dir, "Glass Bells.vst3"), File.ReadAllText(json));
            Assert.Contains(h.ScanList(), p => (string)p["filePath"] == Path.Combine(dir, "Glass Bells.vst3"));
        }

        [Fact]
        public void Added_folder_and_rescan_request_scan_again_instead_of_loading_the_cached_scan()
        {
            string instruments = h.Instruments();
            Assert.True(File.Exists(Path.Combine(h.AppDir, "vst3_scan_result.json")), "no cached scan");
            string added = h.PluginFolder("added-" + Guid.NewGuid().ToString("N").Substring(0, 6), "Lead D.vst3");

            h.Get("/apply-host-settings?addVstDir=" + Q(added));
            Assert.Contains(h.ScanList(), p => (string)p["filePath"] == Path.Combine(added, "Lead D.vst3"));

            string late = Path.Combine(instruments, "Late Pad " + Guid.NewGuid().ToString("N").Substring(0, 6) + ".vst3");
            Directory.CreateDirectory(Path.Combine(late, "Contents"));
            var r = h.GetJson("/rescan-vst");
            var listed = h.ScanList();
            Assert.Contains(listed, p => (string)p["filePath"] == late);
            Assert.Equal(listed.Count, r["count"]);
        }

        static void Hardware(uint wMsg, int status, int data1, int data2)
        {
            typeof(WinMmMidiGrabber).GetMethod("HandleHardwareMidiCallback", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { IntPtr.Zero, wMsg, IntPtr.Zero, new UIntPtr((uint)(status | data1 << 8 | data2 << 16)), UIntPtr.Zero });
        }

        [Fact]
        public void Midi_request_and_hardware_mod_wheel_and_pitch_bend_reach_plugin_hosts_and_sampler()
        {
            Audible();
            h.EnsureSampler();
            h.EnsureChannel("RIGHT1", "Nova Lead");
            h.EnsureChannel("RIGHT2", "Warm Piano");
            int m1 = h.Log("RIGHT1").Count, m2 = h.Log("RIGHT2").Count, ms = h.Log("sampler").Count;

            h.Get("/midi?notes=100:0:90:RIGHT1,100:0:0:RIGHT1");
            Hardware(MIM_DATA, 0xB0, 1, 90);
            Hardware(MIM_DATA, 0xE0, 0, 0x60); // +1 semitone

            Assert.True(h.WaitForLog("RIGHT1", m1, "90 64 5A") && h.WaitForLog("RIGHT1", m1, "80 64 00"), "note missing");
            foreach (var ch in new[] { Tuple.Create("RIGHT1", m1), Tuple.Create("RIGHT2", m2) })
            {
                Assert.True(h.WaitForLog(ch.Item1, ch.Item2, "B0 01 5A"), "mod wheel missing on " + ch.Item1);
                Assert.True(h.WaitForLog(ch.Item1, ch.Item2, "E0 00 60"), "pitch bend missing on " + ch.Item1);
            }
            Assert.True(h.WaitForLog("sampler", ms, "MOD_WHEEL|0|90"), "sampler: no mod wheel");
            Assert.True(h.WaitForLog("sampler", ms, "PITCH_BEND|0|1.0000"), "sampler: no pitch bend");
        }

        [Fact]
        public void Hardware_damper_goes_to_plugin_hosts_while_notes_other_ccs_and_non_data_messages_do_not()
        {
            h.EnsureSampler();
            Settle(h.EnsureChannel("RIGHT1", "Nova Lead"));
            Settle(h.EnsureChannel("RIGHT2", "Warm Piano"));
            while (((object[])h.GetJson("/poll-live-midi")["events"]).Length > 0) { } // drain
            int m1 = h.Log("RIGHT1").Count, m2 = h.Log("RIGHT2").Count, ms = h.Log("sampler").Count;

            Hardware(MIM_OPEN, 0xB0, 1, 11);
            Hardware(MIM_DATA, 0xB0, 7, 33);
            Hardware(MIM_DATA, 0x90, 101, 80);
            Hardware(MIM_DATA, 0xB0, 64, 127);

            Assert.True(h.WaitForLog("RIGHT1", m1, "B0 40 7F") && h.WaitForLog("RIGHT2", m2, "B0 40 7F"), "damper missing");
            Thread.Sleep(300);
            Assert.Equal(new[] { "B0 40 7F" }, h.LogSince("RIGHT1", m1));
            Assert.Equal(new[] { "B0 40 7F" }, h.LogSince("RIGHT2", m2));
            Assert.DoesNotContain(h.LogSince("sampler", ms), l => l.StartsWith("MOD_WHEEL"));

            var events = ((object[])h.GetJson("/poll-live-midi")["events"]).Select(Obj).ToList();
            Assert.Equal(3, events.Count);
            Assert.Contains(events, e => (int)e["pitch"] == 101 && (int)e["vel"] == 80 && (bool)e["isNoteOn"]);
            Assert.Contains(events, e => (bool)e["isCc"] && (int)e["ccNum"] == 7 && (int)e["ccVal"] == 33);
            Assert.Contains(events, e => (bool)e["isCc"] && (int)e["ccNum"] == 64 && (int)e["ccVal"] == 127);
        }

        [Fact]
        public void Notes_at_or_below_the_split_are_held_back_by_the_host_while_note_offs_pass()
        {
            Audible();
            h.EnsureChannel("RIGHT1", "Nova Lead");
            h.Get("/split?midi=60&enabled=1");
            int mark = h.Log("RIGHT1").Count;

            h.Get("/midi?notes=60:0:100:RIGHT1,61:0:100:RIGHT1,60:0:0:RIGHT1,61:0:0:RIGHT1");
            h.Get("/split?enabled=0");
            h.Get("/midi?notes=60:0:100:RIGHT1,60:0:0:RIGHT1");

            Func<List<string>> notes = () => h.LogSince("RIGHT1", mark).Where(l => l.StartsWith("9") || l.StartsWith("8")).ToList();
            WaitUntil(() => notes().Count >= 5);
            // A note the host let through but the plugin host's own hook held back would log BLOCKED.
            Assert.Equal(new[] { "90 3D 64", "80 3C 00", "80 3D 00", "90 3C 64", "80 3C 00" }, notes());
        }

        [Fact]
        public void Mixer_request_reaches_the_dsp_file_the_volume_and_pan_ccs_and_the_sampler_master()
        {
            h.EnsureSampler();
            h.EnsureChannel("RIGHT1", "Nova Lead");
            WinVstMidiInjector.lastSentMidiVol.Remove("RIGHT1");
            WinVstMidiInjector.lastSentMidiPan.Remove("RIGHT1");
            int mark = h.Log("RIGHT1").Count, ms = h.Log("sampler").Count;
            try
            {
                h.Get("/mixer?r1=1:95:32&r2=1:57:0&m=120&bp1=1");

                byte[] dsp = ReadShared(Path.Combine(h.AppDir, "vst_dsp_RIGHT1.bin"));
                Assert.Equal(16, dsp.Length);
                Assert.Equal(1.0f, BitConverter.ToSingle(dsp, 0), 4);   // fader 95/95
                Assert.Equal(0.5f, BitConverter.ToSingle(dsp, 4), 4);   // pan 32/64
                Assert.Equal(1.2f, BitConverter.ToSingle(dsp, 8), 4);   // master 120/100
                Assert.Equal(1, BitConverter.ToInt32(dsp, 12));         // effects bypassed
                Assert.True(h.WaitForLog("RIGHT1", mark, Cc + " 07 72"), "no CC7 114");
                Assert.True(h.WaitForLog("RIGHT1", mark, Cc + " 0A 60"), "no CC10 96");
                Assert.True(h.WaitForLog("sampler", ms, "MASTER|1.2"), "no master on the sampler");
            }
            finally { h.Get("/mixer?r1=1:108:0&r2=1:57:0&m=100&bp1=0"); }
        }

        static int[] Hook(string appDir, Process p)
        {
            byte[] b = ReadShared(Path.Combine(appDir, "vst_split_hook_" + p.Id + ".bin"));
            return new[] { BitConverter.ToInt32(b, 0), BitConverter.ToInt32(b, 4) };
        }

        [Fact]
        public void Split_request_reaches_the_split_hook_of_every_running_plugin_host()
        {
            Process p1 = h.EnsureChannel("RIGHT1", "Nova Lead"), p2 = h.EnsureChannel("RIGHT2", "Warm Piano");

            h.Get("/split?midi=65&enabled=1");
            Assert.Equal(new[] { 1, 65 }, Hook(h.AppDir, p1));
            Assert.Equal(new[] { 1, 65 }, Hook(h.AppDir, p2));

            h.Get("/split?midi=48&enabled=0");
            Assert.Equal(new[] { 0, 48 }, Hook(h.AppDir, p1));
            Assert.Equal(new[] { 0, 48 }, Hook(h.AppDir, p2));
        }

        [Fact]
        public void Split_hook_telemetry_of_a_running_plugin_host_is_read()
        {
            Audible();
            Process p = h.EnsureChannel("RIGHT1", "Nova Lead");
            h.Get("/split?midi=60&enabled=1");
            Assert.True(WinVstMidiInjector.ReadSplitHookTelemetry(p, out var before));

            h.Get("/midi?notes=100:0:100:RIGHT1,100:0:0:RIGHT1");

            WinVstMidiInjector.SplitHookTelemetry t = default(WinVstMidiInjector.SplitHookTelemetry);
            Assert.True(WaitUntil(() => WinVstMidiInjector.ReadSplitHookTelemetry(p, out t) && t.TotalNotesReceived == before.TotalNotesReceived + 1));
            Assert.Equal(60, t.SplitPoint);
            Assert.True(t.HookedOpenCount >= 1, "the host's pipe connection is not counted");
            Assert.Equal(before.RightNotesPassed + 1, t.RightNotesPassed);
            Assert.Equal(before.LeftNotesBlocked, t.LeftNotesBlocked);
            Assert.Equal(100, t.LastNoteNumber);
            Assert.Equal(0, t.LastNoteWasBlocked);
            Assert.False(WinVstMidiInjector.ReadSplitHookTelemetry(Process.GetCurrentProcess(), out _)); // no hook file
        }

        [Fact]
        public void Scaler_map_reaches_the_map_file_and_the_running_plugin_host()
        {
            h.EnsureChannel("RIGHT1", "Nova Lead");
            string map = "60>62,64>65;" + Guid.NewGuid().ToString("N"), file = Path.Combine(h.AppDir, "vst_scaler_map.txt");
            int mark = h.Log("RIGHT1").Count;

            h.Get("/scaler?map=" + Q(map));

            Assert.Equal(map, File.ReadAllText(file));
            Assert.True(h.WaitForLog("RIGHT1", mark, "SCALER_MAP|" + map), "plugin host did not get the map");
            h.Get("/scaler"); // no map: nothing is written
            Assert.Equal(map, File.ReadAllText(file));
        }

        [Fact]
        public void Capture_returns_state_and_preset_of_each_running_channel()
        {
            h.Close("RIGHT1");
            h.Close("RIGHT2");
            h.Open("RIGHT1", "Nova Lead");
            h.Open("RIGHT2", "Warm Piano");

            Dictionary<string, object> states = null;
            Assert.True(WaitUntil(() => (states = Obj(h.GetJson("/capture-vst-states")["states"])).Count == 2, 10000), "states missing");

            foreach (var ch in new[] { Tuple.Create("RIGHT1", "Nova Lead"), Tuple.Create("RIGHT2", "Warm Piano") })
            {
                var s = Obj(states[ch.Item1]);
                Assert.Equal(PluginPath(ch.Item2), Encoding.UTF8.GetString(Convert.FromBase64String((string)s["stateBase64"])));
                Assert.Equal(ch.Item2, s["presetName"]);
                Assert.Equal(PluginPath(ch.Item2), s["filePath"]);
                Assert.Equal(true, s["running"]);
            }
        }

        [Fact]
        public void Live_status_names_the_preset_of_a_running_channel()
        {
            h.Close("RIGHT1");
            h.Open("RIGHT1", "Nova Lead", "Lead Display");
            Assert.True(WaitUntil(() => Obj(h.GetJson("/capture-vst-states")["states"]).ContainsKey("RIGHT1"), 10000));

            var st = Status("RIGHT1");

            Assert.Equal(true, st["running"]);
            Assert.Equal("Lead Display", st["pluginName"]);
            Assert.Equal("Nova Lead", st["presetName"]);
        }

        [Fact]
        public void Audio_stream_returns_nonzero_pcm_for_a_channel_holding_a_note()
        {
            Audible();
            h.EnsureChannel("RIGHT1", "Nova Lead");
            h.Get("/midi?notes=100:0:100:RIGHT1");
            try
            {
                Assert.True(WaitUntil(() => ((object[])h.GetJson("/audio-stream")["items"]).Select(Obj).Any(i =>
                    (string)i["channelKey"] == "RIGHT1" && (int)i["channels"] == 2 && Convert.FromBase64String((string)i["pcmBase64"]).Any(b => b != 0))),
                    "no sound from RIGHT1");
            }
            finally { h.Get("/midi?notes=100:0:0:RIGHT1"); }
        }

        [Fact]
        public void Sampler_command_and_host_audio_settings_reach_the_sampler()
        {
            h.EnsureSampler();
            int ms = h.Log("sampler").Count;

            h.Get("/sampler?cmd=" + Q("STYLE_START|Pop 8Beat"));
            var r = h.GetJson("/apply-host-settings?reverbType=hall&limiter=1&sr=48000");

            Assert.Equal(48000, r["sr"]);
            foreach (string line in new[] { "STYLE_START|Pop 8Beat", "SPACE|hall|36", "MASTER_LIMITER|1", "AUDIO_SETUP|48000|" + r["buf"] })
                Assert.True(h.WaitForLog("sampler", ms, line), "sampler did not get " + line);
        }

        [Fact]
        public void Json_dir_and_song_render_reach_the_sampler_and_render_returns_file_and_size()
        {
            h.EnsureSampler();
            string banks = Path.Combine(h.Home, "Banks A");
            Directory.CreateDirectory(banks);
            File.WriteAllText(Path.Combine(banks, "bank-index.json"), "{}");
            string wav = Path.Combine(h.Home, "Live Arranger Studio", "Recordings", "song " + Guid.NewGuid().ToString("N") + ".wav");
            int ms = h.Log("sampler").Count;

            var d = h.GetJson("/set-json-dir?dir=" + Q(banks));
            var r = Json(h.Post("/render-song-wav?path=" + Q(wav), "TEMPO|120\nNOTE|0|60|100|480"));

            Assert.Equal(true, d["ok"]);
            Assert.Equal(banks, d["dir"]);
            Assert.Equal(true, r["ok"]);
            Assert.Equal(wav, r["path"]);
            Assert.Equal(new FileInfo(wav).Length, Convert.ToInt64(r["size"]));
            Assert.Equal(new[] { "SET_JSON_DIR|" + banks, "TEMPO|120", "NOTE|0|60|100|480", "RENDER_WAV|" + wav }, h.LogSince("sampler", ms));
        }

        [Fact]
        public void Sampler_requests_without_payload_send_nothing_and_json_dir_prefers_the_bank_subfolder()
        {
            h.EnsureSampler();
            string banks = Path.Combine(h.Home, "Banks B"), sub = Path.Combine(banks, "S Premium V3");
            Directory.CreateDirectory(sub);
            File.WriteAllText(Path.Combine(sub, "bank-index.json"), "{}");
            string wav = Path.Combine(h.Home, "Live Arranger Studio", "never.wav"), outside = Path.Combine(h.Home, "kept.txt");
            File.WriteAllText(outside, "kept");
            int ms = h.Log("sampler").Count;

            Assert.Equal(false, h.GetJson("/render-song-wav?path=" + Q(wav))["ok"]);  // no schedule
            Assert.Equal(false, Json(h.Post("/render-song-wav", "TEMPO|90"))["ok"]);  // no path
            Assert.Equal(false, Json(h.Post("/render-song-wav?path=" + Q(outside), "TEMPO|90"))["ok"]);  // outside the workspace
            h.Get("/sampler");
            Assert.Equal(sub, h.GetJson("/set-json-dir?dir=" + Q(banks))["dir"]);

            Assert.True(h.WaitForLog("sampler", ms, "SET_JSON_DIR|" + sub));
            Assert.Equal(new[] { "SET_JSON_DIR|" + sub }, h.LogSince("sampler", ms));
            Assert.False(File.Exists(wav));
            Assert.Equal("kept", File.ReadAllText(outside));
        }
    }
}
