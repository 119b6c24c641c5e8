/*
 * Checks a one-time update under a Japanese culture. It pairs a device, seeds one sync-log row for
 * it, clears the update flag and runs the updater on the main form's UI thread. The test thread
 * closes the updater's dialog through app.ui, and the flag turning true shows the update finished.
 * A second run with the flag set must open no dialog and leave the row untouched.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BelraTix.Db;
using BelraTix.Tests.Support;
using BelraTix.Utils;
using Xunit;

namespace BelraTix.Tests
{
    [Collection("App")]
    public class AppUpdaterTests
    {
        private readonly AppHost app;

        public AppUpdaterTests(AppHost app)
        {
            this.app = app;
        }

        /// <summary>
        /// Reads VER of one SYNCLOG row by id; Read's result is not checked, so the row must exist.
        /// </summary>
        private long ver(long row)
        {
            using (var conn = Dao.Instance.getConn())
            using (var r = Dao.Instance.getReader(conn, "SELECT VER FROM SYNCLOG WHERE ID=" + row))
            {
                r.Read();
                return r.GetInt64(0);
            }
        }

        /// <summary>
        /// Sets ja-JP only around the updater call and restores the old culture in finally, so a
        /// throwing update does not leave the UI thread in Japanese.
        /// </summary>
        private void updateInJapanese()
        {
            CultureInfo old = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ja-JP");
            try
            {
                AppUpdater.performUpdates();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = old;
            }
        }

        [Fact]
        public void furiganaUpdateResetsContactVersionsOnceInJapanese()
        {
            long device = Pairing.pair(app, "furigana-paired").Id;
            long row = Dao.Instance.execInsert("SYNCLOG", new[] { "TYPE", "IID", "VER", "ENTRYID", "DEVICEID" }, 4, 1, 5, "furigana", device);
            // The start of this test run already set the flag (no devices then).
            Assert.True(AppSettings.Instance.getBool("update_furigana", false));
            AppSettings.Instance.setSettings("update_furigana", false);

            // BeginInvoke returns at once, so the test thread stays free to close the modal box
            // that blocks the UI thread.
            app.Main.BeginInvoke(new Action(updateInJapanese));
            // The message box shows; it is closed as a user would, and the update then goes on.
            AppHost.waitFor(() => app.ui(() => Application.OpenForms.Cast<Form>().Any(f => f.Modal)));
            // Closes any open modal form on every poll until the flag reads true, so a second
            // dialog is dismissed too rather than stalling the wait.
            AppHost.waitFor(() =>
            {
                app.ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal)?.Close());
                return AppSettings.Instance.getBool("update_furigana", false);
            });
            Assert.Equal(10001, ver(row));

            // VER is put back to its seeded value, so an unchanged value after the next run proves
            // that run did not rewrite it.
            Dao.Instance.execNq("UPDATE SYNCLOG SET VER=5 WHERE ID=" + row);
            app.Main.BeginInvoke(new Action(updateInJapanese));
            Assert.False(app.ui(() => Application.OpenForms.Cast<Form>().Any(f => f.Modal)));
            Assert.Equal(5, ver(row));
        }
    }
}
