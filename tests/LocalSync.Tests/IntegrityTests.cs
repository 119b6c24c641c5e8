/*
 * Checks the birthday and anniversary integrity tool. The test creates three contacts, each with
 * one special date that becomes a calendar series. It deletes one series and moves another by a
 * day through the calendar objects. It then opens the tool from the main menu and reads every row
 * of its list view. The App collection's AppHost is shared with other tests, so rows are filtered
 * by the "Integ " name prefix before comparing.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using BelraTix.Net;
using BelraTix.Outl;
using BelraTix.Tests.Support;
using Xunit;

namespace BelraTix.Tests
{
    [Collection("App")]
    public class IntegrityTests
    {
        private readonly AppHost app;

        public IntegrityTests(AppHost app)
        {
            this.app = app;
        }

        /// <summary>
        /// Creates a contact and returns the entry id of its special event so the test can reach
        /// that calendar series directly. Callers pass exactly one non-empty date, which the Single
        /// on specialevents relies on.
        /// </summary>
        private static string create(string last, string birthday, string anniversary)
        {
            SContact sc = new SContact(true) { firstname = "Integ", lastname = last, birthday = birthday, anniversary = anniversary };
            string id = OController.Instance.createContact(sc, new System.Collections.Generic.List<Model.CalEvent>(), "").entryid;
            return OController.Instance.getContacts(true, null).Single(c => c.entryid == id).specialevents.Single().entryid;
        }

        [Fact]
        public void listsContactsWhoseEventIsMissingOrOnAnotherDay()
        {
            create("Ok", "1980-05-01T00:00:00", "");
            string gone = create("Gone", "1981-06-02T00:00:00", "");
            string moved = create("Moved", "", "2001-07-03T00:00:00");
            // The user deletes one birthday series and moves an anniversary series in the calendar.
            OController.Instance.getEvent(gone).Delete();
            var ev = OController.Instance.getEvent(moved);
            var rp = ev.GetRecurrencePattern();
            rp.DayOfMonth = 4;
            rp.PatternStartDate = new DateTime(2001, 7, 4);
            ev.Save();

            ToolStripItem item = app.ui(() => app.Main.MainMenuStrip.Items.OfType<ToolStripMenuItem>()
                .SelectMany(m => m.DropDownItems.Cast<ToolStripItem>()).Single(i => i.Name == "birthdayAnniversaryIntegrityToolToolStripMenuItem"));
            // The click is posted with BeginInvoke rather than run through app.ui, so the test
            // thread does not wait for the click to return and can poll for the form instead.
            app.Main.BeginInvoke(new Action(item.PerformClick));
            AppHost.waitFor(() => app.ui(() => Application.OpenForms.OfType<FBIntegrity>().Any(f => f.Visible)));
            string[][] rows = app.ui(() =>
            {
                FBIntegrity f = Application.OpenForms.OfType<FBIntegrity>().Single();
                string[][] r = f.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>()
                    .Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToArray();
                // The rows are copied out before the form is closed, because the list view's items
                // are gone once it closes.
                f.Close();
                return r;
            });
            // The rows are ordered by name, so "Integ Gone" comes before "Integ Moved". The Ok
            // contact must not appear because its series was left untouched, which the count of 2
            // checks.
            var mine = rows.Where(r => r[0].StartsWith("Integ ")).OrderBy(r => r[0]).ToArray();
            Assert.Equal(2, mine.Length);
            // For the deleted birthday series, only the contact date 1981-06-02 is filled. For the
            // moved anniversary, the contact's 2001-07-03 sits next to the calendar's 2001-07-04.
            Assert.Equal(new[] { "Integ Gone", "1981-06-02", "", "", "" }, mine[0]);
            Assert.Equal(new[] { "Integ Moved", "", "", "2001-07-03", "2001-07-04" }, mine[1]);
        }
    }
}
