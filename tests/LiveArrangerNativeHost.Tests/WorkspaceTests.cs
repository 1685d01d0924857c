using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static LiveArrangerNativeHost.Tests.HostFixture;

namespace LiveArrangerNativeHost.Tests
{
    /// <summary>Banks, styles, AutoVoice presets and exports the host reads and writes.</summary>
    [Collection("host")]
    public class WorkspaceTests
    {
        readonly HostFixture h;
        public WorkspaceTests(HostFixture h) { this.h = h; }

        string NewDir(string name)
        {
            string d = Path.Combine(h.Home, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(d);
            return d;
        }

        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        static string B64(byte[] b) { return Convert.ToBase64String(b); }

        static List<Dictionary<string, object>> List(Dictionary<string, object> r, string key) { return ((object[])r[key]).Select(Obj).ToList(); }

        /// <summary>RIFF sfbk with a pdta/phdr chunk: the given presets (name, bank, program) and EOP.</summary>
        static byte[] Sf2(params Tuple<string, int, int>[] presets)
        {
            var phdr = new MemoryStream();
            var w = new BinaryWriter(phdr);
            foreach (var p in presets.Concat(new[] { Tuple.Create("EOP", 0, 0) }))
            {
                w.Write(Encoding.ASCII.GetBytes(p.Item1.PadRight(20, '\0')));
                w.Write((ushort)p.Item3);
                w.Write((ushort)p.Item2);
                w.Write(new byte[14]);
            }
            byte[] list = Encoding.ASCII.GetBytes("pdtaphdr").Concat(BitConverter.GetBytes((uint)phdr.Length)).Concat(phdr.ToArray()).ToArray();
            byte[] body = Encoding.ASCII.GetBytes("sfbkLIST").Concat(BitConverter.GetBytes((uint)list.Length)).Concat(list).ToArray();
            return Encoding.ASCII.GetBytes("RIFF").Concat(BitConverter.GetBytes((uint)body.Length)).Concat(body).ToArray();
        }

        [Fact]
        public void Bank_index_is_returned_else_instrument_files_are_listed_and_sf2_presets_are_listed()
        {
            string indexed = NewDir("bank-indexed"), index = "{\"bank\":\"" + Guid.NewGuid() + "\"}";
            Write(Path.Combine(indexed, "bank-index.json"), index);
            string plain = NewDir("bank-plain");
            Write(Path.Combine(plain, "Instruments", "Strings", "Violin.json"), "{}");
            Write(Path.Combine(plain, "Instruments", "Brass", "Trumpet.json"), "{}");
            Write(Path.Combine(plain, "Instruments", "Brass", "bank-info.json"), "{}");
            string sf2Dir = NewDir("sf2");
            File.WriteAllBytes(Path.Combine(sf2Dir, "Keys.sf2"), Sf2(Tuple.Create("Grand Piano", 0, 0), Tuple.Create("E.Piano", 8, 4)));

            Assert.Equal(index, h.Get("/read-bank-index?dir=" + Q(indexed)));
            var listed = List(h.GetJson("/read-bank-index?dir=" + Q(plain)), "instruments");
            Assert.Equal(new[] { "Brass/Trumpet", "Strings/Violin" }, listed.Select(i => i["category"] + "/" + i["name"]).OrderBy(s => s));
            var sf2 = List(h.GetJson("/get-saved-sf2-catalog?dir=" + Q(sf2Dir)), "items");
            Assert.Equal(new[] { "Keys - Grand Piano.sf2|Grand Piano|0|0", "Keys - E.Piano.sf2|E.Piano|8|4" },
                sf2.Select(i => i["fileName"] + "|" + i["voiceName"] + "|" + i["bank"] + "|" + i["prog"]));
            Assert.All(sf2, i => Assert.Equal("Keys", i["folder"]));
        }

        [Fact]
        public void Styles_catalog_is_cached_until_rescan_or_a_write_and_style_files_round_trip()
        {
            string dir = NewDir(Path.Combine("Live Arranger Studio", "Styles", "styles")), other = NewDir("elsewhere");
            Write(Path.Combine(dir, "Pop_T128.sty"), "s");
            Write(Path.Combine(dir, "Ballads", "Slow Ballad.prs"), "p");
            Write(Path.Combine(dir, "Mine.las"), "l");
            Write(Path.Combine(dir, "notes.txt"), "n");
            Func<string, Dictionary<string, string>> catalog = query =>
                List(h.GetJson("/get-saved-styles-catalog?dir=" + Q(dir) + query), "styles").ToDictionary(s => (string)s["fileName"], s => s["folder"] + "|" + s["tempo"]);

            Assert.Equal(new Dictionary<string, string> {
                { "Pop_T128.sty", Path.GetFileName(dir) + "|128" }, { "Slow Ballad.prs", "Ballads|120" }, { "Mine.las", "LAS Style|120" } }, catalog("&rescan=1"));
            Write(Path.Combine(dir, "Later.sty"), "x");
            Assert.DoesNotContain("Later.sty", catalog("").Keys);
            Assert.Contains("Later.sty", catalog("&rescan=1").Keys);

            byte[] a = { 0, 1, 2, 0xFF }, b = { 0xF0, 0x43, 0xF7 };
            h.Get("/write-workspace-file?dir=" + Q(dir) + "&name=Saved.sty&b64=" + Q(B64(a)));
            h.Get("/write-workspace-file?dir=" + Q(dir) + "&name=Saved.sty&append=1&b64=" + Q(B64(b)));
            Assert.Contains("Saved.sty", catalog("").Keys);
            string read = "/read-style-file?path=" + Q(Path.Combine(dir, "Saved.sty"));
            Assert.Equal(B64(a.Concat(b).ToArray()), h.GetJson(read)["b64"]);
            Assert.Equal(false, h.GetJson("/write-workspace-file?dir=" + Q(other) + "&name=Saved.sty&b64=" + Q(B64(a)))["ok"]);
            Assert.False(File.Exists(Path.Combine(other, "Saved.sty")));

            // Only the web app's pages may call from a browser: a page of another site is refused.
            Assert.StartsWith("HTTP/1.1 403", Exchange("GET", read, null, "Origin: https://elsewhere.example\r\n"));
            string fromApp = Exchange("GET", read, null, "Origin: http://localhost:5173\r\n");
            Assert.StartsWith("HTTP/1.1 200", fromApp);
            Assert.Contains("\r\nAccess-Control-Allow-Origin: http://localhost:5173\r\n", fromApp);
        }

        [Fact]
        public void AutoVoice_presets_are_saved_to_both_files_and_loaded_and_an_empty_payload_or_a_folder_outside_the_workspace_is_refused()
        {
            string dir = Path.Combine(h.Home, "Live Arranger Studio", "AutoVoicePresets");
            string json = "{\"Pop 8Beat\":{\"right1\":\"" + Guid.NewGuid() + "\"}}", b64 = Q(B64(Encoding.UTF8.GetBytes(json)));

            var saved = h.GetJson("/save-autovoice-presets?style=" + Q("Pop 8Beat") + "&b64=" + b64);

            Assert.Equal(Path.Combine(dir, "Pop 8Beat.autovoice.json"), saved["savedPath"]);
            Assert.Equal(json, File.ReadAllText(Path.Combine(dir, "Pop 8Beat.autovoice.json")));
            Assert.Equal(json, h.Get("/load-autovoice-presets"));
            string other = NewDir("elsewhere");
            Assert.Equal(false, h.GetJson("/save-autovoice-presets?dir=" + Q(other) + "&style=x&b64=" + b64)["ok"]);
            Assert.Empty(Directory.GetFiles(other));
            Assert.Equal(false, h.GetJson("/save-autovoice-presets?style=Empty")["ok"]);
            Assert.False(File.Exists(Path.Combine(dir, "Empty.autovoice.json")));
            Assert.Equal(json, h.Get("/load-autovoice-presets"));
        }

        [Fact]
        public void Binary_export_writes_the_posted_bytes_into_a_new_folder_and_no_data_or_a_path_outside_the_workspace_is_refused()
        {
            string path = Path.Combine(h.Home, "Live Arranger Studio", "Recordings", "export-" + Guid.NewGuid().ToString("N"), "Song.mid");
            byte[] data = { 0x4D, 0x54, 0x68, 0x64, 0, 0, 0, 6 };

            var r = Json(h.Post("/save-binary-export?path=" + Q(path), B64(data)));

            Assert.Equal(true, r["ok"]);
            Assert.Equal(data.Length, r["size"]);
            Assert.Equal(data, File.ReadAllBytes(path));
            string outside = Path.Combine(NewDir("elsewhere"), "Song.mid");
            Assert.Equal(false, Json(h.Post("/save-binary-export?path=" + Q(outside), B64(data)))["ok"]);
            Assert.False(File.Exists(outside));
            string none = Path.Combine(h.Home, "Live Arranger Studio", "Recordings", "export-none", "None.mid");
            Assert.Equal(false, Json(h.Post("/save-binary-export?path=" + Q(none), ""))["ok"]);
            Assert.False(File.Exists(none));
        }
    }
}
