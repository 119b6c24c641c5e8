/*
 * Exercises pairing from the phone side and the device list from the UI side. It covers accepted,
 * refused and aborted pair requests, removing a partner together with its log rows, and editing
 * the sync folder in the device settings. The stored helper reads devices from the database. The
 * listed helper finds the row in the main form's l_devices list whose Tag device has the uid. Each
 * test checks both storage and display.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Forms;
using BelraTix.Db;
using BelraTix.Model;
using BelraTix.Tests.Support;
using Xunit;

namespace BelraTix.Tests
{
    [Collection("App")]
    public class PairingTests
    {
        private readonly AppHost app;

        public PairingTests(AppHost app)
        {
            this.app = app;
        }

        private static Device[] stored(string uid)
        {
            return Dao.Instance.readDevicesList().Where(d => d.Uid == uid).ToArray();
        }

        private ListViewItem listed(string uid)
        {
            // Runs on the UI thread and returns null when no row has the uid. The list refreshes
            // after the change, so callers poll it with waitFor.
            return app.ui(() => Pairing.field<ListView>(app.Main, "l_devices").Items.Cast<ListViewItem>().FirstOrDefault(i => ((Device)i.Tag).Uid == uid));
        }

        [Fact]
        public void acceptedPairingIsStoredListedAndOpensItsSettings()
        {
            using (Phone phone = new Phone())
            {
                long id = Pairing.request(phone, "pair-ok");
                FPairRequest f = Pairing.dialog<FPairRequest>(app);
                Assert.Contains("pair-ok", app.ui(() => Pairing.field<Label>(f, "l_info").Text));
                // The status stays 0 while the dialog waits for an answer and turns positive once
                // it is accepted.
                Assert.Equal(0, phone.call("belratix.GetRequestStatus", id));
                Pairing.click(app, f, "b_accept");
                Assert.True((int)phone.call("belratix.GetRequestStatus", id) > 0);
                // Committing the accepted request returns rid 0. After that, the device settings
                // dialog for the new partner opens.
                Assert.Equal(0L, phone.callStruct("belratix.CommitRequest", id)["rid"]);
            }
            FDeviceSettings fds = Pairing.dialog<FDeviceSettings>(app);
            Assert.Contains("pair-ok", app.ui(() => Pairing.field<Label>(fds, "l_info").Text));
            Pairing.click(app, fds, "b_cancel");
            Device d = stored("pair-ok").Single();
            // The device is stored in brand, model, device order, while the list shows model
            // first, then brand, then device.
            Assert.Equal(new[] { "brand", "model", "device" }, new[] { d.Brand, d.Model, d.SDevice });
            AppHost.waitFor(() => listed("pair-ok") != null);
            Assert.Equal(new[] { "model", "brand", "device" }, app.ui(() => listed("pair-ok").SubItems.Cast<ListViewItem.ListViewSubItem>().Take(3).Select(s => s.Text).ToArray()));

            // Pairing the same uid again replaces the record.
            Pairing.pair(app, "pair-ok");
            // Pairing the uid again gives a new database id and still leaves exactly one model
            // entry for it.
            Assert.NotEqual(d.Id, stored("pair-ok").Single().Id);
            Assert.Single(MModel.Instance.getDevicesList(), x => x.Uid == "pair-ok");
        }

        [Fact]
        public void refusedOrAbortedPairingStoresNothing()
        {
            using (Phone phone = new Phone())
            {
                long id = Pairing.request(phone, "pair-no");
                Pairing.click(app, Pairing.dialog<FPairRequest>(app), "b_refuse");
                // A refused request reports -2, and polling again gives -2 again. A commit after
                // that is answered with rid -1.
                Assert.Equal(-2, phone.call("belratix.GetRequestStatus", id));
                Assert.Equal(-2, phone.call("belratix.GetRequestStatus", id));
                Assert.Equal(-1L, phone.callStruct("belratix.CommitRequest", id)["rid"]);

                // Committing a refused request before polling is refused too.
                id = Pairing.request(phone, "pair-no");
                Pairing.click(app, Pairing.dialog<FPairRequest>(app), "b_refuse");
                var res = phone.callStruct("belratix.CommitRequest", id);
                // The answer pairs rid -1 with the unauthorized_operation resource text.
                Assert.Equal(new object[] { -1L, Properties.Resources.unauthorized_operation }, new[] { res["rid"], res["text"] });

                id = Pairing.request(phone, "pair-no");
                Pairing.dialog<FPairRequest>(app);
                // Aborting while the dialog is open closes it, which the wait below checks.
                phone.call("belratix.AbortRequest", id, true, "");
                AppHost.waitFor(() => app.ui(() => !Application.OpenForms.OfType<FPairRequest>().Any(x => x.Visible)));
            }
            // None of the three requests left a stored device or a model entry behind.
            Assert.Empty(stored("pair-no"));
            Assert.Null(MModel.Instance.getDevice("pair-no"));
        }

        [Fact]
        public void removingAPartnerDeletesItsDeviceAndLogs()
        {
            Device d = Pairing.pair(app, "pair-rm");
            // One SYNCLOG row and one FILELOG row are seeded for the device, so the removal can be
            // shown to clear both tables.
            Dao.Instance.execInsert("SYNCLOG", new[] { "TYPE", "IID", "VER", "ENTRYID", "DEVICEID" }, 1, 1L, 1L, "E", d.Id);
            Dao.Instance.execInsert("FILELOG", new[] { "PATH", "DEVICEID" }, "p", d.Id);
            AppHost.waitFor(() => listed("pair-rm") != null);
            app.ui(() =>
            {
                // Selecting the row and clicking the menu happen in one UI call, so the remove
                // command sees the selected row.
                listed("pair-rm").Selected = true;
                Pairing.field<ToolStripMenuItem>(app.Main, "menu_removepartn").PerformClick();
            });
            AppHost.waitFor(() => listed("pair-rm") == null);
            Assert.Empty(stored("pair-rm"));
            using (SQLiteConnection conn = Dao.Instance.getConn())
            {
                foreach (string table in new[] { "SYNCLOG", "FILELOG" })
                {
                    // COUNT(*) comes back as a long, so the expected value is written 0L.
                    Assert.Equal(0L, new SQLiteCommand("SELECT COUNT(*) FROM " + table + " WHERE DEVICEID=" + d.Id, conn).ExecuteScalar());
                }
            }
        }

        [Fact]
        public void doubleClickOpensTheSettingsThatKeepTheSyncFolder()
        {
            Pairing.pair(app, "pair-dir");
            AppHost.waitFor(() => listed("pair-dir") != null);
            ListView l = app.ui(() => Pairing.field<ListView>(app.Main, "l_devices"));
            // The action is posted without waiting, so the test thread stays free to find and
            // drive the dialog it opens.
            app.Main.BeginInvoke((Action)(() =>
            {
                listed("pair-dir").Selected = true;
                // OnDoubleClick is protected on Control, so it is invoked through reflection to
                // run the list's double-click handlers.
                typeof(Control).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(l, new object[] { EventArgs.Empty });
            }));
            FDeviceSettings f = Pairing.dialog<FDeviceSettings>(app);
            Assert.Contains("pair-dir", app.ui(() => Pairing.field<Label>(f, "l_info").Text));
            app.ui(() => Pairing.field<TextBox>(f, "t_syncdir").Text = "/tmp/pair-dir");
            Pairing.click(app, f, "b_ok");
            // Pressing OK stores the folder both in the database record and on the model's device.
            Assert.Equal("/tmp/pair-dir", stored("pair-dir").Single().SyncDir);
            Assert.Equal("/tmp/pair-dir", MModel.Instance.getDevice("pair-dir").SyncDir);
        }
    }
}
