/*
 * Checks that with minimizeonclose set, closing the main window hides it without disposing it, and
 * that the tray menu item brings it back in normal state. The finally block resets the setting and
 * shows the window for later tests.
 */
using System.Reflection;
using System.Windows.Forms;
using BelraTix.Tests.Support;
using BelraTix.Utils;
using Xunit;

namespace BelraTix.Tests
{
    [Collection("App")]
    public class TrayTests
    {
        private readonly AppHost app;

        public TrayTests(AppHost app)
        {
            this.app = app;
        }

        [Fact]
        public void closingWithMinimizeOnCloseHidesToTheTrayAndItsMenuRestores()
        {
            // The NotifyIcon is a private field of FMain, so it is read by reflection.
            NotifyIcon tray = (NotifyIcon)typeof(FMain).GetField("notifier", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app.Main);
            ToolStripItem show = app.ui(() => tray.ContextMenuStrip.Items["toolStripMenuItem1"]);
            AppSettings.Instance.setSettings("minimizeonclose", true);
            try
            {
                app.ui(app.Main.Close);
                Assert.False(app.ui(() => app.Main.Visible || app.Main.IsDisposed));
                app.ui(show.PerformClick);
                Assert.True(app.ui(() => app.Main.Visible && app.Main.WindowState == FormWindowState.Normal));
            }
            finally
            {
                AppSettings.Instance.setSettings("minimizeonclose", false);
                app.ui(() => app.Main.Visible = true);
            }
        }
    }
}
