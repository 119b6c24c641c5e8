// Plain in-memory stand-in for the Outlook object model used by OController (Outlook is a host program
// that cannot run here); this is not the real interop assembly. This file: appointments (times,
// recipients, occurrences, responses), meeting items and the minimal iCalendar round trip.
namespace Microsoft.Office.Interop.Outlook
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml.Linq;

    /// <summary>
    /// An appointment, a recurring series (master) or one occurrence of a series. End is always
    /// Start + Duration (minutes); a master takes Start and Duration from its pattern. Saving or
    /// deleting an occurrence records an exception on the master.
    /// </summary>
    public class AppointmentItem : ItemBase
    {
        private const string SentRepresenting = "http://schemas.microsoft.com/mapi/proptag/0x00410102";
        private const string Sender = "http://schemas.microsoft.com/mapi/proptag/0x0C190102";
        private const string TimeZoneDescription = "http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/8234001E";
        internal readonly List<Recipient> recips = new List<Recipient>();
        internal RecurrencePattern pattern;
        internal AppointmentItem master;
        internal DateTime originalStart;

        internal AppointmentItem(Store s, MAPIFolder f) : base(s, f)
        {
        }

        internal override string Kind
        {
            get { return "appointment"; }
        }

        /// <summary>
        /// Next half hour, 30 minutes, organized by the current user.
        /// </summary>
        internal override void InitNew()
        {
            DateTime now = DateTime.Now;
            Put("Start", now.Date.AddMinutes(Math.Ceiling(now.TimeOfDay.TotalMinutes / 30) * 30));
            Put("Duration", 30);
            Put("Organizer", store.UserName.Length > 0 ? store.UserName : store.UserAddress);
            Put("OrganizerAddress", store.UserAddress);
        }

        private bool isMaster
        {
            get { return master == null && pattern != null; }
        }

        public string Subject
        {
            get { return Str("Subject"); }
            set { PutStr("Subject", value); }
        }

        public string Location
        {
            get { return Str("Location"); }
            set { PutStr("Location", value); }
        }

        public string Organizer
        {
            get { return Str("Organizer"); }
        }

        public bool AllDayEvent
        {
            get { return Get("AllDayEvent", false); }
            set { Put("AllDayEvent", value); }
        }

        public bool ReminderSet
        {
            get { return Get("ReminderSet", true); }
            set { Put("ReminderSet", value); }
        }

        public int ReminderMinutesBeforeStart
        {
            get { return Get("ReminderMinutesBeforeStart", 15); }
            set { Put("ReminderMinutesBeforeStart", value); }
        }

        public OlSensitivity Sensitivity
        {
            get { return (OlSensitivity)Get("Sensitivity", 0); }
            set { Put("Sensitivity", (int)value); }
        }

        public OlBusyStatus BusyStatus
        {
            get { return (OlBusyStatus)Get("BusyStatus", (int)OlBusyStatus.olBusy); }
            set { Put("BusyStatus", (int)value); }
        }

        public OlMeetingStatus MeetingStatus
        {
            get { return (OlMeetingStatus)Get("MeetingStatus", 0); }
            set { Put("MeetingStatus", (int)value); }
        }

        public OlResponseStatus ResponseStatus
        {
            get { return (OlResponseStatus)Get("ResponseStatus", 0); }
        }

        public Recipients Recipients
        {
            get { Alive(); return new Recipients(this); }
        }

        /// <summary>
        /// Names of the required (Type 1) recipients, "; "-separated.
        /// </summary>
        public string RequiredAttendees
        {
            // Read-only here; in Outlook, RequiredAttendees can also be set.
            get { return attendees(OlMeetingRecipientType.olRequired); }
        }

        /// <summary>
        /// Names of the optional (Type 2) recipients, "; "-separated.
        /// </summary>
        public string OptionalAttendees
        {
            get { return attendees(OlMeetingRecipientType.olOptional); }
        }

        /// <summary>
        /// True for a series and for its occurrences.
        /// </summary>
        public bool IsRecurring
        {
            get { Alive(); return master != null || pattern != null; }
        }

        public TimeZone StartTimeZone
        {
            // Gives null when no zone is stored, when the stored id is the local zone, or when the
            // system does not know the id. Outlook returns a TimeZone object here, the local zone
            // included.
            get { return Zone == null ? null : new TimeZone(Zone); }
            set { Put("StartTimeZone", value == null ? "" : value.info.Id); }
        }

        public TimeZone EndTimeZone
        {
            // The id stored by the EndTimeZone setter is never read back, so a separate end zone
            // cannot be retrieved. Outlook returns the end zone on its own.
            get { return StartTimeZone; }
            set { Put("EndTimeZone", value == null ? "" : value.info.Id); }
        }

        /// <summary>
        /// Local start; keeps Duration when set.
        /// </summary>
        public DateTime Start
        {
            get
            {
                Alive();
                return isMaster ? pattern.FirstStart() : Get("Start", DateTime.Today);
            }
            set
            {
                Alive();
                if (isMaster)
                {
                    DateTime wall = pattern.FromLocal(Store.Local(value));
                    pattern.start = wall.Date;
                    pattern.startTime = new TimeSpan(wall.Hour, wall.Minute, 0);
                }
                else
                {
                    Put("Start", value);
                }
            }
        }

        /// <summary>
        /// Minutes; setting it moves End.
        /// </summary>
        public int Duration
        {
            get
            {
                Alive();
                return isMaster ? pattern.duration : Get("Duration", 30);
            }
            set
            {
                Alive();
                if (isMaster)
                {
                    pattern.duration = Math.Max(0, value);
                }
                else
                {
                    Put("Duration", Math.Max(0, value));
                }
            }
        }

        /// <summary>
        /// Start + Duration; setting it changes Duration.
        /// </summary>
        public DateTime End
        {
            get { return Start.AddMinutes(Duration); }
            set { Duration = (int)Math.Round((Store.Local(value) - Start).TotalMinutes); }
        }

        /// <summary>
        /// The start time zone when it is set and not the local one. Its description (property
        /// 8234001E) is the Windows-style display name, or the zone id where there is none (Mono).
        /// </summary>
        internal TimeZoneInfo Zone
        {
            get
            {
                string z = Get("StartTimeZone", "");
                if (z.Length == 0 || z == TimeZoneInfo.Local.Id) return null;
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById(z);
                }
                catch (System.Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The pattern (of the series, for an occurrence); a new one (weekly from Start) makes the
        /// item recurring.
        /// </summary>
        public RecurrencePattern GetRecurrencePattern()
        {
            Alive();
            if (master != null) return master.GetRecurrencePattern();
            if (pattern == null)
            {
                DateTime s = Get("Start", DateTime.Today);
                var p = new RecurrencePattern(this, s, Get("Duration", 30));
                DateTime wall = p.FromLocal(s);
                p.start = wall.Date;
                p.startTime = new TimeSpan(wall.Hour, wall.Minute, 0);
                p.dayOfWeekMask = 1 << (int)wall.DayOfWeek;
                pattern = p;
            }
            return pattern;
        }

        /// <summary>
        /// Makes the item single again (first occurrence's times), dropping the exceptions.
        /// </summary>
        public void ClearRecurrencePattern()
        {
            Alive();
            if (master != null) throw Store.Error("An occurrence has no pattern of its own.");
            if (pattern == null) return;
            DateTime s = Start;
            int d = Duration;
            pattern = null;
            Put("Start", s);
            Put("Duration", d);
        }

        /// <summary>
        /// Saves like Save() and records the mail that Outlook would send. A canceled occurrence
        /// is removed from the series once its cancellation is sent.
        /// </summary>
        public void Send()
        {
            Alive();
            SaveItem();
            bool cancel = MeetingStatus == OlMeetingStatus.olMeetingCanceled;
            store.RecordSent(cancel ? "cancel" : "request", Subject, string.Join("; ", recips.Select(r => r.address)), -1);
            if (cancel && master != null) DeleteItem();
        }

        /// <summary>
        /// Accept/tentative set ResponseStatus and save; decline deletes the item (or occurrence).
        /// Returns the response to Send().
        /// </summary>
        public MeetingItem Respond(OlMeetingResponse Response, object fNoUI = null, object fAdditionalTextDialog = null)
        {
            Alive();
            // fNoUI and fAdditionalTextDialog are ignored, so no prompt ever appears. In Outlook
            // these arguments decide whether the user is asked before the response is made.
            var mi = new MeetingItem(store, "response", (int)Response, Subject, Get("OrganizerAddress", ""), this);
            if (Response == OlMeetingResponse.olMeetingDeclined)
            {
                DeleteItem();
                return mi;
            }
            Put("ResponseStatus", (int)Response);
            foreach (var r in recips.Where(r => string.Equals(r.address, store.UserAddress, StringComparison.OrdinalIgnoreCase)))
            {
                r.response = (int)Response;
            }
            SaveItem();
            return mi;
        }

        /// <summary>
        /// Writes the item as an iCalendar file (olICal only).
        /// </summary>
        public void SaveAs(string Path, object Type = null)
        {
            Alive();
            // Outlook's SaveAs also writes other OlSaveAsType formats such as olMSG and olTXT, and
            // it picks a default format when Type is missing. Here both cases throw.
            if (Type == null || Convert.ToInt32(Type) != (int)OlSaveAsType.olICal) throw Store.Error("Only olICal is supported.");
            File.WriteAllText(Path, ICal.Write(this), new UTF8Encoding(false));
        }

        internal override void SaveItem()
        {
            if (master != null)
            {
                saveOccurrence();
                return;
            }
            if (MeetingStatus == OlMeetingStatus.olMeeting && recips.Count > 0
                && string.Equals(Get("OrganizerAddress", ""), store.UserAddress, StringComparison.OrdinalIgnoreCase))
            {
                Put("ResponseStatus", (int)OlResponseStatus.olResponseOrganized);
            }
            Commit();
        }

        internal override void DeleteItem()
        {
            if (master == null)
            {
                base.DeleteItem();
                return;
            }
            master.Alive();
            if (master.pattern != null && master.id.Length > 0)
            {
                master.pattern.SetException(new Exception(originalStart, true, null));
                master.Commit();
            }
            deleted = true;
        }

        private void saveOccurrence()
        {
            master.Alive();
            RecurrencePattern p = master.pattern;
            if (p == null || master.id.Length == 0) throw Store.Error("The recurring appointment does not exist any more.");
            Exception ex = p.Find(originalStart);
            if (ex != null && ex.deleted) throw Store.Error("This occurrence was deleted.");
            p.SetException(new Exception(originalStart, false, this));
            modified = store.NewStamp();
            master.Commit();
        }

        /// <summary>
        /// A new occurrence of this series starting at <paramref name="s"/> (local).
        /// </summary>
        internal AppointmentItem MakeOccurrence(DateTime s)
        {
            var oc = new AppointmentItem(store, folder) { master = this, originalStart = s, id = id, modified = modified };
            foreach (var kv in props) oc.props[kv.Key] = kv.Value;
            foreach (var kv in mapi) oc.mapi[kv.Key] = kv.Value;
            foreach (var r in recips) oc.recips.Add(r.Clone());
            oc.props["Start"] = s;
            oc.props["Duration"] = pattern.duration;
            return oc;
        }

        internal override bool Computed(string tag, out object v)
        {
            v = null;
            string address = Get("OrganizerAddress", "");
            if ((tag.Equals(SentRepresenting, StringComparison.OrdinalIgnoreCase) || tag.Equals(Sender, StringComparison.OrdinalIgnoreCase)) && address.Length > 0)
            {
                v = new AddressEntry(Organizer, address).IdBytes;
            }
            else if (tag.Equals(TimeZoneDescription, StringComparison.OrdinalIgnoreCase))
            {
                TimeZoneInfo z = Zone ?? TimeZoneInfo.Local;
                v = z.DisplayName.StartsWith("(") ? z.DisplayName : z.Id;
            }
            return v != null;
        }

        private string attendees(OlMeetingRecipientType t)
        {
            Alive();
            return string.Join("; ", recips.Where(r => r.type == (int)t).Select(r => r.name));
        }

        internal override void WriteExtra(XElement e)
        {
            foreach (var r in recips)
            {
                e.Add(new XElement("recipient", new XAttribute("name", Store.Safe(r.name)), new XAttribute("address", Store.Safe(r.address)),
                    new XAttribute("type", r.type), new XAttribute("response", r.response)));
            }
            if (pattern != null) e.Add(pattern.ToXml());
        }

        internal override void ReadExtra(XElement e)
        {
            foreach (var r in e.Elements("recipient"))
            {
                recips.Add(new Recipient((string)r.Attribute("name"), (string)r.Attribute("address"))
                {
                    type = (int)r.Attribute("type"),
                    response = (int)r.Attribute("response")
                });
            }
            XElement p = e.Element("pattern");
            if (p != null) pattern = RecurrencePattern.FromXml(this, p);
        }
    }

    /// <summary>
    /// The recipients of an appointment, 1-based.
    /// </summary>
    public class Recipients
    {
        private readonly AppointmentItem owner;

        internal Recipients(AppointmentItem o)
        {
            owner = o;
        }

        public int Count
        {
            get { owner.Alive(); return owner.recips.Count; }
        }

        public Recipient this[object Index]
        {
            get
            {
                owner.Alive();
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > owner.recips.Count) throw Store.Error("Array index out of bounds.");
                return owner.recips[i - 1];
            }
        }

        /// <summary>
        /// Appends a required recipient; the name is taken as its SMTP address.
        /// </summary>
        public Recipient Add(string Name)
        {
            owner.Alive();
            // No address book lookup happens, so the same trimmed string becomes both the display
            // name and the address, and a plain display name gives a recipient whose address is
            // that name. Outlook resolves the name and keeps the name and the address apart.
            var r = new Recipient(Name, Name);
            owner.recips.Add(r);
            return r;
        }

        /// <summary>
        /// Removes by 1-based index; later recipients move down.
        /// </summary>
        public void Remove(int Index)
        {
            owner.Alive();
            if (Index < 1 || Index > owner.recips.Count) throw Store.Error("Array index out of bounds.");
            owner.recips.RemoveAt(Index - 1);
        }
    }

    /// <summary>
    /// A recipient (or the current user); its address entry is always SMTP.
    /// </summary>
    public class Recipient
    {
        internal readonly string name;
        internal readonly string address;
        internal int type = (int)OlMeetingRecipientType.olRequired;
        internal int response;

        internal Recipient(string n, string a)
        {
            name = (n ?? "").Trim();
            address = (a ?? "").Trim();
        }

        public string Name
        {
            get { return name; }
        }

        public string Address
        {
            get { return address; }
        }

        /// <summary>
        /// An OlMeetingRecipientType value.
        /// </summary>
        public int Type
        {
            get { return type; }
            set { type = value; }
        }

        public OlResponseStatus MeetingResponseStatus
        {
            get { return (OlResponseStatus)response; }
        }

        public AddressEntry AddressEntry
        {
            get { return new AddressEntry(name, address); }
        }

        /// <summary>
        /// Every address resolves.
        /// </summary>
        public bool Resolve()
        {
            // Returns true without looking anything up. Outlook checks the recipient against its
            // address books and returns false when the name cannot be resolved.
            return true;
        }

        internal Recipient Clone()
        {
            return new Recipient(name, address) { type = type, response = response };
        }
    }

    /// <summary>
    /// A meeting message: a response from Respond(), or a request opened from an iCalendar file.
    /// Send() only records it (see Store.RecordSent).
    /// </summary>
    public class MeetingItem
    {
        private readonly Store store;
        private readonly string kind;
        private readonly int response;
        private readonly string subject;
        private readonly string to;
        private AppointmentItem appointment;
        private ICal request;

        internal MeetingItem(Store s, string k, int r, string subj, string recipient, AppointmentItem a)
        {
            store = s;
            kind = k;
            response = r;
            subject = subj;
            to = recipient;
            appointment = a;
        }

        public void Send()
        {
            store.RecordSent(kind, subject, to, response);
        }

        /// <summary>
        /// The meeting's appointment; for an opened request it is built from the file (once) and,
        /// when <paramref name="AddToCalendar"/>, saved to the calendar.
        /// </summary>
        public AppointmentItem GetAssociatedAppointment(bool AddToCalendar)
        {
            if (appointment == null && request != null)
            {
                appointment = request.ToAppointment(store);
            }
            if (appointment != null && AddToCalendar && !appointment.deleted && appointment.id.Length == 0)
            {
                appointment.Save();
            }
            return appointment;
        }

        internal static MeetingItem FromICal(Store s, string path)
        {
            if (!File.Exists(path)) throw Store.Error("Cannot open the file " + path + ".");
            ICal ev = ICal.Read(File.ReadAllLines(path));
            return new MeetingItem(s, "request", -1, ev.Subject, ev.OrganizerAddress, null) { request = ev };
        }
    }

    /// <summary>
    /// The VEVENT lines written by SaveAs and read by OpenSharedItem (not a general iCalendar parser).
    /// </summary>
    internal sealed class ICal
    {
        internal string Subject = "", Body = "", Location = "", OrganizerName = "", OrganizerAddress = "";
        internal DateTime Start, End;
        internal bool AllDay;
        internal readonly List<Recipient> Attendees = new List<Recipient>();

        internal static string Write(AppointmentItem a)
        {
            var sb = new StringBuilder();
            Action<string> line = l => sb.Append(l).Append("\r\n");
            line("BEGIN:VCALENDAR");
            line("PRODID:-//Local Sync//Outlook stand-in//EN");
            line("VERSION:2.0");
            line("METHOD:REQUEST");
            line("BEGIN:VEVENT");
            line("ORGANIZER;CN=" + quote(a.Organizer) + ":mailto:" + a.Get("OrganizerAddress", ""));
            foreach (var r in a.recips)
            {
                string role = r.type == (int)OlMeetingRecipientType.olOptional ? "OPT-PARTICIPANT"
                    : r.type == (int)OlMeetingRecipientType.olResource ? "NON-PARTICIPANT" : "REQ-PARTICIPANT";
                line("ATTENDEE;CN=" + quote(r.name) + ";ROLE=" + role + ";PARTSTAT=" + partstat(r.response) + ";RSVP=TRUE:mailto:" + r.address);
            }
            line("UID:" + (a.id.Length > 0 ? a.id : Guid.NewGuid().ToString("N").ToUpperInvariant()));
            line("SUMMARY:" + escape(a.Subject));
            line("DESCRIPTION:" + escape(a.Body));
            line("LOCATION:" + escape(a.Location));
            // No RRULE, VTIMEZONE or alarm lines are written, so a series is exported as a single
            // event at the first occurrence's times, given in UTC. Outlook's own iCalendar export
            // carries the recurrence rule.
            if (a.AllDayEvent)
            {
                line("DTSTART;VALUE=DATE:" + a.Start.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                line("DTEND;VALUE=DATE:" + a.End.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            }
            else
            {
                line("DTSTART:" + utc(a.Start));
                line("DTEND:" + utc(a.End));
            }
            line("X-MICROSOFT-CDO-ALLDAYEVENT:" + (a.AllDayEvent ? "TRUE" : "FALSE"));
            line("END:VEVENT");
            line("END:VCALENDAR");
            return sb.ToString();
        }

        internal static ICal Read(string[] raw)
        {
            var lines = new List<string>();
            foreach (string l in raw)
            {
                if ((l.StartsWith(" ") || l.StartsWith("\t")) && lines.Count > 0) lines[lines.Count - 1] += l.Substring(1);
                else lines.Add(l);
            }
            var ev = new ICal();
            bool inEvent = false, found = false;
            foreach (string l in lines)
            {
                if (l.Trim() == "BEGIN:VEVENT") { inEvent = found = true; continue; }
                if (l.Trim() == "END:VEVENT") break;
                if (!inEvent) continue;
                int colon = split(l, ':');
                if (colon < 0) continue;
                string[] head = splitAll(l.Substring(0, colon), ';');
                string value = l.Substring(colon + 1);
                var prm = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string h in head.Skip(1))
                {
                    int eq = h.IndexOf('=');
                    if (eq > 0) prm[h.Substring(0, eq)] = h.Substring(eq + 1).Trim('"');
                }
                string cn;
                prm.TryGetValue("CN", out cn);
                string mail = value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? value.Substring(7) : value;
                switch (head[0].ToUpperInvariant())
                {
                    case "ORGANIZER":
                        ev.OrganizerName = cn ?? mail;
                        ev.OrganizerAddress = mail;
                        break;
                    case "ATTENDEE":
                        string role, stat;
                        prm.TryGetValue("ROLE", out role);
                        prm.TryGetValue("PARTSTAT", out stat);
                        ev.Attendees.Add(new Recipient(cn ?? mail, mail)
                        {
                            type = role == "OPT-PARTICIPANT" ? 2 : role == "NON-PARTICIPANT" ? 3 : 1,
                            response = stat == "ACCEPTED" ? 3 : stat == "DECLINED" ? 4 : stat == "TENTATIVE" ? 2 : 0
                        });
                        break;
                    case "SUMMARY": ev.Subject = unescape(value); break;
                    case "DESCRIPTION": ev.Body = unescape(value); break;
                    case "LOCATION": ev.Location = unescape(value); break;
                    case "DTSTART": ev.Start = date(value, prm, out ev.AllDay); break;
                    case "DTEND": bool d; ev.End = date(value, prm, out d); break;
                    case "X-MICROSOFT-CDO-ALLDAYEVENT": ev.AllDay = value.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase); break;
                }
            }
            if (!found || ev.Start == default(DateTime)) throw Store.Error("The file does not hold a calendar event.");
            if (ev.End < ev.Start) ev.End = ev.Start;
            return ev;
        }

        /// <summary>
        /// A received meeting in the calendar folder (not yet saved).
        /// </summary>
        internal AppointmentItem ToAppointment(Store s)
        {
            var a = new AppointmentItem(s, s.Folders[(int)OlDefaultFolders.olFolderCalendar]);
            a.Subject = Subject;
            a.Body = Body;
            a.Location = Location;
            a.AllDayEvent = AllDay;
            a.Start = Start;
            a.Duration = (int)Math.Round((End - Start).TotalMinutes);
            a.MeetingStatus = OlMeetingStatus.olMeetingReceived;
            a.Put("ResponseStatus", (int)OlResponseStatus.olResponseNotResponded);
            a.Put("Organizer", OrganizerName);
            a.Put("OrganizerAddress", OrganizerAddress);
            a.recips.AddRange(Attendees.Select(r => r.Clone()));
            return a;
        }

        private static DateTime date(string v, Dictionary<string, string> prm, out bool dateOnly)
        {
            v = v.Trim();
            dateOnly = v.Length == 8;
            if (dateOnly) return DateTime.ParseExact(v, "yyyyMMdd", CultureInfo.InvariantCulture);
            DateTime d = DateTime.ParseExact(v.TrimEnd('Z'), "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
            if (v.EndsWith("Z")) return Store.Local(DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime());
            string tzid;
            if (prm.TryGetValue("TZID", out tzid))
            {
                try
                {
                    return Store.Local(TimeZoneInfo.ConvertTime(d, TimeZoneInfo.FindSystemTimeZoneById(tzid), TimeZoneInfo.Local));
                }
                catch (System.Exception)
                {
                    // unknown zone: taken as local wall clock
                }
            }
            return d;
        }

        private static string utc(DateTime local)
        {
            return DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        }

        private static string quote(string s)
        {
            return "\"" + (s ?? "").Replace("\"", "'") + "\"";
        }

        private static string partstat(int response)
        {
            switch (response)
            {
                case 2: return "TENTATIVE";
                case 3: return "ACCEPTED";
                case 4: return "DECLINED";
                default: return "NEEDS-ACTION";
            }
        }

        private static string escape(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
        }

        private static string unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c == 'n' || c == 'N' ? "\r\n" : c.ToString());
                }
                else
                {
                    sb.Append(s[i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Index of the first <paramref name="c"/> outside double quotes, or -1.
        /// </summary>
        private static int split(string s, char c)
        {
            bool q = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '"') q = !q;
                else if (s[i] == c && !q) return i;
            }
            return -1;
        }

        private static string[] splitAll(string s, char c)
        {
            var parts = new List<string>();
            int i;
            while ((i = split(s, c)) >= 0)
            {
                parts.Add(s.Substring(0, i));
                s = s.Substring(i + 1);
            }
            parts.Add(s);
            return parts.ToArray();
        }
    }
}
