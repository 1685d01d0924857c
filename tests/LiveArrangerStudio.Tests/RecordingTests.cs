using System.IO;
using AudioCapture;
using Xunit;

namespace LiveArrangerStudio.Tests
{
    /// <summary>WASAPI loopback and Media Foundation are Windows COM: under Mono both must fail cleanly.</summary>
    [Collection("Studio")]
    public class RecordingTests
    {
        private readonly StudioFixture s;
        public RecordingTests(StudioFixture s) { this.s = s; }

        [Fact]
        public void Capture_does_not_start_and_stop_returns_no_recording()
        {
            Assert.False(s.Form.Session.StartCapture());
            Assert.False(s.Form.Session.IsCapturing());
            Assert.Null(s.Form.Session.StopCapture());
        }

        [Fact]
        public void Encoding_a_valid_wav_fails_without_leaving_a_file()
        {
            string path = Path.Combine(Path.GetTempPath(), "las-tests-" + System.Guid.NewGuid().ToString("N") + ".mp3");
            Assert.False(WavFileWriter.EncodeToFile(StudioFixture.Wav(4096), path));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void Encoding_refuses_missing_or_header_only_input_and_a_missing_path()
        {
            string path = Path.Combine(Path.GetTempPath(), "las-tests-never.mp3");
            Assert.False(WavFileWriter.EncodeToFile(null, path));
            Assert.False(WavFileWriter.EncodeToFile(StudioFixture.Wav(0), path));   // exactly the 44-byte header
            Assert.False(WavFileWriter.EncodeToFile(StudioFixture.Wav(64), ""));
            Assert.False(WavFileWriter.EncodeToFile(StudioFixture.Wav(64), null));
            Assert.False(File.Exists(path));
        }
    }
}
