using System.Linq;
using System.Windows.Forms;
using Xunit;
using R = App.Localization.StringResources;

namespace LiveArrangerStudio.Tests
{
    [Collection("Studio")]
    public class StartupTests
    {
        private readonly StudioFixture s;
        public StartupTests(StudioFixture s) { this.s = s; }

        [Fact]
        public void Window_and_splash_come_up_and_the_missing_WebView2_runtime_is_reported()
        {
            Assert.True(s.SplashShownAtStart);
            Assert.True(s.OnUi(() => s.Form.IsHandleCreated && s.Form.Visible));
            Assert.NotNull(s.StartupBox);
            Assert.True(s.OnUi(() => s.StartupBox.Visible && s.StartupBox.Modal && Application.OpenForms.Cast<Form>().Contains(s.StartupBox)));
            Assert.Equal(R.GetString18(), s.OnUi(() => s.StartupBox.Text));
            Assert.StartsWith(R.GetString378(), StudioFixture.BoxText(s.StartupBox));
        }

        [Fact]
        public void Splash_is_removed_when_its_timer_fires_even_behind_the_modal_box()
        {
            Assert.True(s.SplashShownAtStart);
            StudioFixture.Until(() => s.OnUi(() => s.SplashPanel() == null), "splash removal", 30000);
            Assert.DoesNotContain(s.OnUi(() => s.Form.Controls.Cast<Control>().ToArray()), c => c.GetType().Name == "SplashPanel");
        }
    }
}
