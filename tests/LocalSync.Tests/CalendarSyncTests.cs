/*
 * Drives calendar sync end to end between simulated phones and Outlook. Each test builds SCalEvent
 * values, adds them to a PhoneSync and syncs. It then reads the result from OController or from a
 * second PhoneSync that pulls the same entries. a.fids maps a phone id to its Outlook entry id,
 * and b.idOf and b[fid] look up the receiving phone's copy by that id, so comparisons join on the
 * Outlook id. Fields are compared as text through reflection, and mail Outlook sent is checked in
 * the outlook.xml record under the test config home.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BelraTix.Model;
using BelraTix.Net;
using BelraTix.Outl;
using BelraTix.Tests.Support;
using BelraTix.Utils;
using Xunit;

namespace BelraTix.Tests
{
    [Collection("App")]
    public class CalendarSyncTests
    {
        private readonly AppHost app;

        public CalendarSyncTests(AppHost app)
        {
            this.app = app;
        }

        /// <summary>
        /// Timed event whose ISO end is start plus minutes; with 0 minutes end equals start, which
        /// the recurring tests then clear in favour of a duration.
        /// </summary>
        private static SCalEvent ev(string title, DateTime start, int minutes)
        {
            SCalEvent e = new SCalEvent(true);
            e.title = title;
            e.organizer = "me@example.com";
            e.dtstart = DateUtils.DateToIsoString(start);
            e.dtend = DateUtils.DateToIsoString(start.AddMinutes(minutes));
            return e;
        }

        /// <summary>
        /// Compares each named public field of the sent event with the received dictionary through
        /// Convert.ToString, so an int 1 and a long 1 compare equal; a misspelt field name makes
        /// GetField return null and the call throw.
        /// </summary>
        private static void same(SCalEvent sent, Dictionary<string, object> got, params string[] fields)
        {
            foreach (string f in fields)
            {
                Assert.Equal(Convert.ToString(typeof(SCalEvent).GetField(f).GetValue(sent)), Convert.ToString(got[f]));
            }
        }

        /// <summary>
        /// What the Outlook stand-in records as mailed by Send(), of one kind.
        /// </summary>
        private static List<XElement> mailed(string kind)
        {
            // Loads the whole record on every call, so it also holds mail from earlier syncs and
            // earlier tests; entries are kept by their kind attribute.
            return XElement.Load(Path.Combine(AppHost.ConfigHome, "Local Sync Outlook", "outlook.xml")).Elements("sent")
                .Where(e => (string)e.Attribute("kind") == kind).ToList();
        }

        private static CalEvent outlook(string fid)
        {
            // Null when no Outlook event has that entry id; throws if more than one does.
            return OController.Instance.getEvents(false, null).SingleOrDefault(e => e.entryid == fid);
        }

        [Fact]
        public void singleAndAllDayEventsTravelBothWaysAndComeBackEqual()
        {
            PhoneSync a = new PhoneSync(app, "cal-a", 6), b = new PhoneSync(app, "cal-b", 6);
            // Timed event with location, description, reminder and the local time zone, compared
            // field by field after it reaches phone b.
            SCalEvent s = ev("Dentist", DateTime.Today.AddDays(20).AddHours(14), 45);
            s.location = "Clinic";
            s.description = "bring the card";
            s.hasalarm = 1;
            s.remindermin = 60;
            s.timezone = TimeZoneInfo.Local.Id;
            // All-day event given as bare dates, its end one day after its start.
            SCalEvent d = new SCalEvent(true);
            d.title = "Holiday";
            d.allday = 1;
            d.dtstart = "2031-03-10";
            d.dtend = "2031-03-11";
            d.hasalarm = 1;
            d.remindermin = 720;
            long ids = a.add(s), idd = a.add(d);
            a.sync();

            b.sync();
            same(s, b[a.fids[ids]], "title", "location", "description", "dtstart", "dtend", "allday", "hasalarm", "remindermin", "timezone");
            same(d, b[a.fids[idd]], "title", "dtstart", "dtend", "allday", "hasalarm", "remindermin");

            // Moved to start soon with a shorter reminder: the new reminder is still ahead.
            s = ev("Dentist", DateTime.Now.AddMinutes(30), 45);
            s.hasalarm = 1;
            s.remindermin = 10;
            // b edits its copy found through the shared Outlook id; a sees the change only after
            // b's sync has pushed it to Outlook.
            b.put(b.idOf(a.fids[ids]), s);
            b.sync();
            a.sync();
            same(s, a.items[ids] as Dictionary<string, object>, "dtstart", "hasalarm", "remindermin");
        }

        [Fact]
        public void weeklySeriesWithAChangedAndADeletedOccurrenceComesBackEqualAndIsDeletedWhole()
        {
            PhoneSync a = new PhoneSync(app, "cal-c", 6), b = new PhoneSync(app, "cal-d", 6);
            // A Monday in January: no clock change among the occurrences.
            DateTime jan = new DateTime(DateTime.Today.Year + 1, 1, 5), monday = jan.AddDays((8 - (int)jan.DayOfWeek) % 7).AddHours(9);
            SCalEvent w = ev("Standup", monday, 0);
            w.timezone = "Europe/Berlin";
            // The series is described by duration instead of an end, so dtend is cleared;
            // durations are in milliseconds, here 30 * 60000 = 1,800,000 for half an hour.
            w.dtend = "";
            w.duration = 30 * 60000;
            w.recurrencetype = 1;
            w.dayofweekmask = 2;
            w.interval = 1;
            w.occurences = 5;
            long idw = a.add(w);
            SCalEvent x = ev("Standup moved", monday.AddDays(7).AddHours(1), 30), y = ev("Standup", monday.AddDays(14), 30);
            // Both exceptions point at the series by its phone id: x is the second occurrence,
            // retitled and an hour later; y is the third, marked deleted, its original date equal
            // to its own start.
            x.originaleventid = y.originaleventid = idw;
            x.originaldate = DateUtils.DateToIsoString(monday.AddDays(7));
            y.originaldate = y.dtstart;
            y.deleted = 1;
            long idx = a.add(x), idy = a.add(y);
            a.sync();
            string fid = a.fids[idw];
            // The exception's Outlook id begins with the series id and a semicolon, which ties it
            // to the series.
            Assert.StartsWith(fid + ";", a.fids[idx]);

            b.sync();
            same(w, b[fid], "title", "dtstart", "timezone", "duration", "recurrencetype", "dayofweekmask", "interval", "occurences");
            // b's exception copies are found by originaleventid equal to b's id for the series;
            // sorting the ISO original dates puts the moved occurrence first and the deleted one
            // second.
            var occ = b.items.Values.Cast<Dictionary<string, object>>().Where(o => Convert.ToInt64(o["originaleventid"]) == b.idOf(fid)).OrderBy(o => (string)o["originaldate"]).ToList();
            Assert.Equal(2, occ.Count);
            same(x, occ[0], "title", "dtstart", "dtend", "originaldate", "deleted");
            same(y, occ[1], "originaldate", "deleted");

            // Removing the series and both exceptions on a must delete the Outlook series, and b
            // must then drop every item whose title starts with the series title.
            a.remove(idw);
            a.remove(idx);
            a.remove(idy);
            a.sync();
            Assert.Null(outlook(fid));
            b.sync();
            Assert.DoesNotContain(b.items.Values, o => ((string)((Dictionary<string, object>)o)["title"]).StartsWith("Standup"));
        }

        [Fact]
        public void recurringEventMadeAllDayMovesToMidnight()
        {
            PhoneSync a = new PhoneSync(app, "cal-e", 6);
            SCalEvent w = ev("Gym", DateTime.Today.AddDays(3).AddHours(18), 0);
            w.dtend = "";
            w.duration = 60 * 60000;
            w.recurrencetype = 0;
            w.interval = 2;
            long id = a.add(w);
            a.sync();

            // Switching to all-day uses the date-only start form (second argument true) and a
            // one-day duration of 1440 * 60000 ms; Outlook must then report that same start.
            w.allday = 1;
            w.dtstart = DateUtils.DateToIsoString(DateTime.Today.AddDays(3), true);
            w.duration = 1440 * 60000;
            a.put(id, w);
            a.sync();
            CalEvent o = outlook(a.fids[id]);
            Assert.Equal(1, o.scalevent.allday);
            Assert.Equal(w.dtstart, o.scalevent.dtstart);
        }

        [Fact]
        public void meetingOrganizedBySomeoneElseIsAcceptedAndDeclinedFromThePhone()
        {
            PhoneSync a = new PhoneSync(app, "cal-f", 6);
            SCalEvent m = ev("Review", DateTime.Today.AddDays(10).AddHours(11), 60);
            m.organizer = "boss@example.com";
            m.meetingstatus = 0;
            // others holds three attendee entries in the phone's text form; only the final field
            // of the last entry, the device owner's, is appended and set to 0, 1 and 2 across the
            // three syncs.
            string others = "Boss|~boss@example.com|~2|~1|~3|~~Ann|~ann@example.com|~1|~1|~0|~~Test User|~me@example.com|~1|~1|~";
            m.attendees = others + "0";
            long id = a.add(m);
            a.sync();
            string fid = a.fids[id];
            // An organizer other than the owner must reach Outlook unchanged.
            Assert.Equal("boss@example.com", outlook(fid).scalevent.organizer);

            m.attendees = others + "1";
            a.put(id, m);
            a.sync();
            // Outlook now holds the owner's entry with the new value, and a response mail with the
            // meeting's subject is recorded.
            Assert.Contains("Test User|~me@example.com|~1|~1|~1", outlook(fid).scalevent.attendees);
            Assert.Contains(mailed("response"), e => (string)e.Attribute("subject") == "Review" && (string)e.Attribute("response") == "3");

            m.attendees = others + "2";
            a.put(id, m);
            a.sync();
            // With the final field at 2, the sync answers the phone with a delete marker for this
            // id and the Outlook event is gone.
            Assert.Equal(";del;", a.answers[id]);
            Assert.Null(outlook(fid));
        }

        [Fact]
        public void ownMeetingSendsInvitationsUnlessNoappointemailIsSet()
        {
            PhoneSync a = new PhoneSync(app, "cal-g", 6);
            SCalEvent m = ev("Planning", DateTime.Today.AddDays(12).AddHours(15), 30);
            m.attendees = "Ann|~ann@example.com|~1|~1|~0";
            SCalEvent quiet = m;
            quiet.title = "Planning quietly";
            long idq = a.add(quiet);
            // The setting is on only around the first sync and is reset in finally, so other tests
            // sharing the app never see it on.
            AppSettings.Instance.setSettings("noappointemail", true);
            try
            {
                a.sync();
            }
            finally
            {
                AppSettings.Instance.setSettings("noappointemail", false);
            }
            a.add(m);
            a.sync();
            var sent = mailed("request");
            Assert.Contains(sent, e => (string)e.Attribute("subject") == "Planning" && (string)e.Attribute("to") == "ann@example.com");
            // The quiet event reached Outlook with its attendee but produced no request mail,
            // while the later event did.
            Assert.DoesNotContain(sent, e => (string)e.Attribute("subject") == quiet.title);
            Assert.Contains("ann@example.com", outlook(a.fids[idq]).scalevent.attendees);
        }

        [Fact]
        public void contactSyncLinksTheBirthdayEventTheCalendarHasInsteadOfADuplicate()
        {
            // Two phones of different sync kinds: a yearly all-day event goes into the calendar
            // first, then a contact with the same birthday is added.
            PhoneSync cal = new PhoneSync(app, "bday-cal", 6), contacts = new PhoneSync(app, "bday-contacts", 4);
            SCalEvent bd = new SCalEvent(true);
            bd.title = "Eve Hart's Birthday";
            bd.allday = 1;
            bd.dtstart = "1985-07-04";
            bd.duration = 1440 * 60000;
            bd.recurrencetype = 5;
            bd.interval = 12;
            bd.dayofmonth = 4;
            bd.monthofyear = 7;
            long id = cal.add(bd);
            cal.sync();

            SContact c = ContactSyncTests.contact("Eve", "Hart");
            c.birthday = "1985-07-04T00:00:00";
            long idc = contacts.add(c);
            contacts.sync();
            Contact oc = OController.Instance.getContacts(null).Single(x => x.entryid == contacts.fids[idc]);
            // eventids is the calendar's existing event id plus a semicolon, and only one event
            // has that title, so no second birthday event was made.
            Assert.Equal(cal.fids[id] + ";", oc.eventids);
            Assert.Single(OController.Instance.getEvents(false, null), e => e.scalevent.title == bd.title);
        }
    }
}
