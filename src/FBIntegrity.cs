/*
 * Builds a report, when the window loads, of contacts whose birthday or anniversary is not backed
 * by exactly one matching calendar event. FBIntegrity_Load walks the contacts from OController and
 * calls linkedDates once per date kind with a shared flag. A row is added only when either check
 * raises that flag. Errors are logged, and the list keeps whatever rows were gathered before the
 * error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using BelraTix.Model;
using BelraTix.Outl;
using BelraTix.Utils;

namespace BelraTix
{
    /// <summary>
    /// Birthday and anniversary integrity tool: lists the contacts whose birthday or anniversary
    /// has no linked calendar event, more than one, or one on another day of the year.
    /// </summary>
    public class FBIntegrity : Form
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("FBIntegrity");

        private IContainer components;
        private ListView list;
        private ColumnHeader colName;
        private ColumnHeader colBirthday;
        private ColumnHeader colBirthdayEvents;
        private ColumnHeader colAnniversary;
        private ColumnHeader colAnniversaryEvents;

        public FBIntegrity()
        {
            InitializeComponent();
        }

        private void FBIntegrity_Load(object sender, EventArgs e)
        {
            try
            {
                foreach (Contact c in OController.Instance.getContacts(true, null))
                {
                    bool wrong = false;
                    // Both calls share the same flag, so a problem in either date marks the
                    // contact; the flag is not reset between the two calls.
                    string bevents = linkedDates(c.scontact.birthday, c.specialevents, ContactSpecialEventAction.BIRTHDAY, ref wrong);
                    string aevents = linkedDates(c.scontact.anniversary, c.specialevents, ContactSpecialEventAction.ANNIVERSARY, ref wrong);
                    if (wrong)
                    {
                        list.Items.Add(new ListViewItem(new string[] { c.displayname,
                            DateUtils.DateToStringDateOnly(DateUtils.StringToDate(c.scontact.birthday)), bevents,
                            DateUtils.DateToStringDateOnly(DateUtils.StringToDate(c.scontact.anniversary)), aevents }));
                    }
                }
                list.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);
            }
            catch (Exception ex)
            {
                // A failure partway through leaves the rows already added in the list.
                Logger.logMessage(Logger.Severity.ERROR, ex.Message);
                log.Error("could not check the contacts", ex);
            }
        }

        /// <summary>
        /// The start dates of the contact's linked events of one kind. wrong is set when the
        /// contact has the date but not exactly one linked event, or an event falls on another
        /// day of the year.
        /// </summary>
        private static string linkedDates(string date, List<CalEvent> events, int action, ref bool wrong)
        {
            DateTime d = DateUtils.StringToDate(date);
            List<string> dates = new List<string>();
            foreach (CalEvent ce in events)
            {
                // Only events of the requested kind count; for example, anniversary events are
                // ignored while the birthday is checked.
                if (ce.action != action) continue;
                DateTime s = DateUtils.StringToDate(ce.scalevent.dtstart);
                // The year is ignored: a birthday of 1980-05-14 matches an event starting
                // 2020-05-14, while an event on 05-15 sets wrong.
                if (s.Month != d.Month || s.Day != d.Day) wrong = true;
                dates.Add(DateUtils.DateToStringDateOnly(s));
            }
            // When the contact has no such date, any count of events passes this test. With a
            // date, both zero and two linked events flag the contact.
            if (Ut.nz(date).Length > 0 && dates.Count != 1) wrong = true;
            // Gives the text for the report column, which is empty when there are no events of
            // this kind.
            return string.Join(", ", dates);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            list = new ListView();
            colName = new ColumnHeader();
            colBirthday = new ColumnHeader();
            colBirthdayEvents = new ColumnHeader();
            colAnniversary = new ColumnHeader();
            colAnniversaryEvents = new ColumnHeader();
            SuspendLayout();
            // 
            // list
            // 
            list.Columns.AddRange(new ColumnHeader[] { colName, colBirthday, colBirthdayEvents, colAnniversary, colAnniversaryEvents });
            list.Dock = DockStyle.Fill;
            list.FullRowSelect = true;
            list.Name = "list";
            list.View = View.Details;
            // 
            // columns
            // 
            colName.Text = "Contact";
            colBirthday.Text = "Birthday";
            colBirthdayEvents.Text = "Birthday events";
            colAnniversary.Text = "Anniversary";
            colAnniversaryEvents.Text = "Anniversary events";
            // 
            // FBIntegrity
            // 
            ClientSize = new Size(600, 300);
            Controls.Add(list);
            Name = "FBIntegrity";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Birthday and anniversary integrity tool";
            Load += new EventHandler(FBIntegrity_Load);
            ResumeLayout(false);
        }
    }
}
