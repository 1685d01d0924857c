using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using R = App.Localization.StringResources;
using F = LiveArrangerStudio.Tests.StudioFixture;

namespace LiveArrangerStudio.Tests
{
    /// <summary>The control listener on 127.0.0.1:18882 (Bootstrap.RunControlServer), answered while the startup box is modal.</summary>
    [Collection("Studio")]
    public class ControlListenerTests
    {
        private const int Port = 18882;
        private readonly StudioFixture s;
        public ControlListenerTests(StudioFixture s) { this.s = s; }

        private static string Q(string name, string value) => name + R.GetString158() + value;

        [Fact]
        public void Ping_is_answered_with_the_bare_pong_and_no_header()
        {
            Assert.Equal(R.GetString252(), F.Send(Port, R.GetString251() + " /x\r\n\r\n"));
        }

        [Fact]
        public void Start_capture_answers_not_started_when_loopback_capture_is_unavailable()
        {
            string reply = F.Send(Port, F.ControlHead("GET /" + R.GetString255() + " X"));
            Assert.Equal(F.ControlReply(R.GetString256() + R.GetString257() + R.GetString259()), reply);
            Assert.False(s.Form.Session.IsCapturing());
        }

        [Fact]
        public void Stop_capture_with_nothing_recorded_answers_the_failure_reply()
        {
            Assert.Equal(F.ControlReply(R.GetString264()), F.Send(Port, F.ControlHead("GET /" + R.GetString260() + " X")));
        }

        [Fact]
        public void Posted_body_of_44_bytes_or_less_is_refused_without_a_dialog()
        {
            byte[] header = F.Wav(0);
            string head = F.ControlHead("POST /" + R.GetString265() + " X", R.GetString253() + " " + header.Length);
            Assert.Equal(F.ControlReply(R.GetString264()), F.Send(Port, head, header));
            Assert.Empty(s.OtherForms());
        }

        [Fact]
        public async Task Posted_wav_goes_to_SaveFile_whose_error_box_holds_the_reply_until_closed()
        {
            // The body length comes from the line starting with GetString253 (lines split on GetString230).
            // With the stand-in table the dialog's Filter (GetString33) has no '|', so SaveFileDialog
            // refuses it and SaveFile shows its error box (GetString45 + message) and returns GetString46.
            byte[] wav = F.Wav(256);
            string head = F.ControlHead("POST /" + R.GetString265() + " X", R.GetString253() + " " + wav.Length);
            Task<string> reply = Task.Run(() => F.Send(Port, head, wav));
            Form box = null;
            try
            {
                F.Until(() => (box = Array.Find(s.OtherForms(), f => f.Text == R.GetString18())) != null, "SaveFile error box");
                Assert.StartsWith(R.GetString45(), F.BoxText(box));
                Assert.NotSame(reply, await Task.WhenAny(reply, Task.Delay(500))); // no reply while the box is up
            }
            finally { if (box != null) s.Close(box); }
            Assert.Same(reply, await Task.WhenAny(reply, Task.Delay(F.Timeout)));
            Assert.Equal(F.ControlReply(R.GetString264()), await reply);
            F.Until(() => s.OtherForms().Length == 0, "error box gone");
        }

        [Fact]
        public void Default_branch_answers_the_default_reply_to_colour_zoom_and_command_params_and_keeps_serving()
        {
            // GetQueryParam skips name + 1 character, made for a one-character GetString158; with the
            // stand-in the values come out prefixed and are ignored by the form (reported, not asserted).
            string first = "GET /?" + Q(R.GetString267(), "%23123456") + "&" + Q(R.GetString268(), "110") + "&" + Q(R.GetString269(), R.GetString26()) + " X";
            Assert.Equal(F.ControlReply(R.GetString254()), F.Send(Port, F.ControlHead(first)));
            Assert.Equal(R.GetString252(), F.Send(Port, R.GetString251() + "\r\n\r\n"));
        }
    }
}
