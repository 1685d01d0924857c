using System.IO;
using AudioCapture;
using Xunit;
using R = App.Localization.StringResources;

namespace LiveArrangerStudio.Tests
{
    [Collection("Studio")]
    public class LicenseTests
    {
        private const string Device = "DEV-1234";
        public LicenseTests(StudioFixture s) { }

        public static TheoryData<string, string> Refused => new TheoryData<string, string>
        {
            { "  ", R.GetString161() },                          // blank
            { "KEY-abc.def", R.GetString163() },                 // no GetString162 prefix
            { R.GetString162() + "garbage", R.GetString164() },  // prefix but no payload.signature dot
            { R.GetString162() + "x.y", R.GetString175() },      // undecodable signature: the exception is caught
        };

        [Theory, MemberData(nameof(Refused))]
        public void Token_that_does_not_verify_is_refused_with_its_error_and_nothing_is_stored(string token, string expectedError)
        {
            Assert.False(Bootstrap.VerifyLicenseToken(token, Device, out _, out _, out _, out string err));
            Assert.Equal(expectedError, err);
            Assert.False(File.Exists(Bootstrap.GetMachineIdPath()));
            Assert.False(Bootstrap.LoadLicense(Device, out string text));
            Assert.Null(text);
        }

        [Fact]
        public void Stored_file_that_is_corrupt_or_holds_an_unverified_token_does_not_load()
        {
            string path = Bootstrap.GetMachineIdPath();
            try
            {
                Bootstrap.SaveLicense(R.GetString162() + "garbage", Device);
                Assert.True(File.Exists(path));
                Assert.False(Bootstrap.LoadLicense(Device, out string text));
                Assert.Null(text);

                File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
                Assert.False(Bootstrap.LoadLicense(Device, out text));
                Assert.Null(text);
            }
            finally { File.Delete(path); }
        }
    }
}
