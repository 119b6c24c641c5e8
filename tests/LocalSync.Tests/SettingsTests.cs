/*
 * Drives the settings window through six check boxes and checks three things: OK applies the boxes
 * at once, they survive a reload of the saved settings, and the window shows them again
 * afterwards. The finally block writes the defaults back and shows the main window, so later tests
 * in the shared App collection start from the same state.
 */
using System.Linq;
using System.Windows.Forms;
using BelraTix.Outl;
using BelraTix.Tests.Support;
using BelraTix.Utils;
using Xunit;

namespace BelraTix.Tests
{
    [Collection("App")]
    public class SettingsTests
    {
        /// <summary>
        /// Order matters: toggle's results and the expected arrays are compared position by
        /// position with this list, and each name is also the suffix of a ch_ control.
        /// </summary>
        private static readonly string[] names = { "showsplash", "nooutlstart", "usbauto", "minimizetotray", "minimizeonclose", "noappointemail" };

        private readonly AppHost app;

        public SettingsTests(AppHost app)
        {
            this.app = app;
        }

        /// <summary>
        /// Returns the states as they were when the window opened, before any flip; with flip true
        /// every box is then inverted and saved by OK.
        /// </summary>
        private bool[] toggle(bool flip)
        {
            bool[] shown = null;
            Ui.settings(app, f =>
            {
                var boxes = names.Select(n => (CheckBox)f.Controls["ch_" + n]).ToArray();
                shown = boxes.Select(b => b.Checked).ToArray();
                if (flip) foreach (CheckBox b in boxes) b.Checked = !b.Checked;
            });
            return shown;
        }

        [Fact]
        public void everySettingSetInTheWindowIsInEffectAfterOkAndAfterARestart()
        {
            // Only showsplash starts checked, so one flip gives the reverse pattern that the later
            // asserts expect.
            Assert.Equal(new[] { true, false, false, false, false, false }, toggle(true));
            try
            {
                Assert.False(OController.SendAppointments);
                // minimizeonclose: closing the window hides it to the tray.
                app.ui(() => app.Main.Close());
                Assert.False(app.ui(() => app.Main.Visible));
                // A restart reads the saved file.
                AppSettings.load();
                Assert.Equal(new[] { false, true, true, true, true, true }, names.Select(n => AppSettings.Instance.getBool(n, n == "showsplash")));
                Assert.Equal(new[] { false, true, true, true, true, true }, toggle(true));
            }
            finally
            {
                foreach (string n in names) AppSettings.Instance.setSettings(n, n == "showsplash");
                AppSettings.save();
                app.ui(() => { app.Main.Visible = true; app.Main.WindowState = FormWindowState.Normal; });
            }
        }
    }
}
