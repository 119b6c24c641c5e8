// Plain in-memory stand-in for the Outlook object model used by OController (Outlook is a host program
// that cannot run here); this is not the real interop assembly. This file: what every item shares
// (EntryID, modification time, Save/Delete, properties, storing) and notes, tasks and contacts.
namespace Microsoft.Office.Interop.Outlook
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Base of the item kinds (not an Outlook type). Fields live in a name/value bag so that
    /// storing stays generic. Save() gives an unsaved item its EntryID and puts it into its
    /// folder; every Save() sets a new, later LastModificationTime. A deleted item throws on use.
    /// </summary>
    public abstract class ItemBase
    {
        internal readonly Store store;
        internal readonly MAPIFolder folder;
        internal string id = "";
        internal DateTime modified;
        internal bool deleted;
        internal XElement saved;
        internal readonly Dictionary<string, object> props = new Dictionary<string, object>();
        internal readonly Dictionary<string, object> mapi = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ItemBase(Store s, MAPIFolder f)
        {
            store = s;
            folder = f;
            DateTime now = DateTime.Now;
            modified = Store.Local(now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMillisecond)));
        }

        internal abstract string Kind { get; }

        public string EntryID
        {
            get { Alive(); return id; }
        }

        public DateTime LastModificationTime
        {
            get { Alive(); return modified; }
        }

        public string Body
        {
            get { return Str("Body"); }
            set { PutStr("Body", value); }
        }

        /// <summary>
        /// Stored exactly as written.
        /// </summary>
        public string Categories
        {
            get { return Str("Categories"); }
            set { PutStr("Categories", value); }
        }

        public PropertyAccessor PropertyAccessor
        {
            get { Alive(); return new PropertyAccessor(GetMapi, SetMapi); }
        }

        public void Save()
        {
            Alive();
            SaveItem();
        }

        public void Delete()
        {
            Alive();
            DeleteItem();
        }

        /// <summary>
        /// Fields of a freshly added item.
        /// </summary>
        internal virtual void InitNew()
        {
        }

        internal virtual void SaveItem()
        {
            Commit();
        }

        /// <summary>
        /// Inserts (first time), stamps, snapshots and stores the item.
        /// </summary>
        internal void Commit()
        {
            if (id.Length == 0)
            {
                id = store.NewEntryId();
                folder.items.Add(this);
                store.ById[id] = this;
            }
            modified = store.NewStamp();
            saved = ToXml();
            store.Persist();
        }

        /// <summary>
        /// Outlook's Delete moves the item into the Deleted Items folder, but this stub only marks
        /// it deleted and removes it from its folder and from the store's EntryID lookup; every
        /// later guarded use of the object then throws.
        /// </summary>
        internal virtual void DeleteItem()
        {
            deleted = true;
            if (id.Length > 0 && folder.items.Remove(this))
            {
                store.ById.Remove(id);
                store.Persist();
            }
        }

        internal void Alive()
        {
            if (deleted) throw Store.Error("The item has been moved or deleted.");
        }

        internal T Get<T>(string name, T def)
        {
            Alive();
            object v;
            return props.TryGetValue(name, out v) ? (T)v : def;
        }

        internal void Put(string name, object v)
        {
            Alive();
            props[name] = v is DateTime ? Store.Local((DateTime)v) : v;
        }

        internal string Str(string name)
        {
            return Get(name, "");
        }

        internal void PutStr(string name, string v)
        {
            Put(name, v ?? "");
        }

        /// <summary>
        /// Values computed from the item (see overrides); stored ones win.
        /// </summary>
        internal virtual bool Computed(string tag, out object v)
        {
            v = null;
            return false;
        }

        private object GetMapi(string tag)
        {
            Alive();
            object v;
            if (mapi.TryGetValue(tag, out v) || Computed(tag, out v))
            {
                byte[] b = v as byte[];
                return b != null ? b.ToArray() : v;
            }
            throw Store.Error("The property \"" + tag + "\" is unknown or cannot be found.");
        }

        private void SetMapi(string tag, object v)
        {
            Alive();
            mapi[tag] = v is DateTime ? Store.Local((DateTime)v) : v;
        }

        internal XElement ToXml()
        {
            var e = new XElement("item", new XAttribute("kind", Kind), new XAttribute("id", id), new XAttribute("modified", modified.Ticks));
            foreach (var kv in props) e.Add(Store.Value("p", kv.Key, kv.Value));
            foreach (var kv in mapi) e.Add(Store.Value("m", kv.Key, kv.Value));
            WriteExtra(e);
            return e;
        }

        internal virtual void WriteExtra(XElement e)
        {
        }

        internal virtual void ReadExtra(XElement e)
        {
        }

        internal static ItemBase Load(Store s, MAPIFolder f, XElement e)
        {
            ItemBase it;
            switch ((string)e.Attribute("kind"))
            {
                case "note": it = new NoteItem(s, f); break;
                case "task": it = new TaskItem(s, f); break;
                case "contact": it = new ContactItem(s, f); break;
                case "appointment": it = new AppointmentItem(s, f); break;
                default: throw Store.Error("Unknown item kind in " + s.FilePath);
            }
            it.id = (string)e.Attribute("id") ?? "";
            it.modified = new DateTime((long)e.Attribute("modified"), DateTimeKind.Unspecified);
            foreach (var p in e.Elements("p")) it.props[(string)p.Attribute("n")] = Store.ReadValue(p);
            foreach (var m in e.Elements("m")) it.mapi[(string)m.Attribute("n")] = Store.ReadValue(m);
            it.ReadExtra(e);
            return it;
        }
    }

    /// <summary>
    /// A note; Subject is the first line of Body.
    /// </summary>
    public class NoteItem : ItemBase
    {
        internal NoteItem(Store s, MAPIFolder f) : base(s, f)
        {
        }

        internal override string Kind
        {
            get { return "note"; }
        }

        public string Subject
        {
            get
            {
                string b = Body;
                int i = b.IndexOfAny(new[] { '\r', '\n' });
                return i < 0 ? b : b.Substring(0, i);
            }
        }
    }

    /// <summary>
    /// A task. Dates are dates (no time); 4501-01-01 means none. Saving after the recurrence
    /// pattern was (re)built moves DueDate to the pattern's first occurrence, as Outlook does;
    /// SkipRecurrence moves it on to the next one.
    /// </summary>
    public class TaskItem : ItemBase
    {
        private const string DeadOccurrence = "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/8109000B";
        internal RecurrencePattern pattern;
        internal bool patternDirty;

        internal TaskItem(Store s, MAPIFolder f) : base(s, f)
        {
        }

        internal override string Kind
        {
            get { return "task"; }
        }

        internal override void InitNew()
        {
            byte[] ci = new byte[22];
            ci[0] = 1;
            BitConverter.GetBytes(DateTime.UtcNow.Ticks).Reverse().Take(5).ToArray().CopyTo(ci, 1);
            Guid.NewGuid().ToByteArray().CopyTo(ci, 6);
            Put("ConversationIndex", Store.Hex(ci));
            mapi[DeadOccurrence] = false;
        }

        public string Subject
        {
            get { return Str("Subject"); }
            set { PutStr("Subject", value); }
        }

        public string ConversationIndex
        {
            get { return Str("ConversationIndex"); }
        }

        /// <summary>
        /// Setting it before StartDate moves StartDate to it.
        /// </summary>
        public DateTime DueDate
        {
            get { return Get("DueDate", Store.NoDate); }
            set
            {
                Put("DueDate", value.Date);
                if (!Store.IsNoDate(value) && !Store.IsNoDate(StartDate) && StartDate > value.Date) Put("StartDate", value.Date);
            }
        }

        /// <summary>
        /// Setting it after DueDate moves DueDate to it.
        /// </summary>
        public DateTime StartDate
        {
            get { return Get("StartDate", Store.NoDate); }
            set
            {
                Put("StartDate", value.Date);
                if (!Store.IsNoDate(value) && !Store.IsNoDate(DueDate) && DueDate < value.Date) Put("DueDate", value.Date);
            }
        }

        public DateTime DateCompleted
        {
            get { return Get("DateCompleted", Store.NoDate); }
            set { Put("DateCompleted", value.Date); }
        }

        public DateTime ReminderTime
        {
            get { return Get("ReminderTime", Store.NoDate); }
            set { Put("ReminderTime", value); }
        }

        public bool ReminderSet
        {
            get { return Get("ReminderSet", false); }
            set { Put("ReminderSet", value); }
        }

        public OlImportance Importance
        {
            get { return (OlImportance)Get("Importance", (int)OlImportance.olImportanceNormal); }
            set { Put("Importance", (int)value); }
        }

        public OlSensitivity Sensitivity
        {
            get { return (OlSensitivity)Get("Sensitivity", 0); }
            set { Put("Sensitivity", (int)value); }
        }

        public int PercentComplete
        {
            get { return Get("PercentComplete", 0); }
            set { Put("PercentComplete", Math.Max(0, Math.Min(100, value))); }
        }

        /// <summary>
        /// Complete sets PercentComplete 100 and, if none, DateCompleted today; leaving complete
        /// clears DateCompleted.
        /// </summary>
        public OlTaskStatus Status
        {
            get { return (OlTaskStatus)Get("Status", 0); }
            set
            {
                bool was = Status == OlTaskStatus.olTaskComplete;
                Put("Status", (int)value);
                if (value == OlTaskStatus.olTaskComplete)
                {
                    Put("PercentComplete", 100);
                    if (Store.IsNoDate(DateCompleted)) Put("DateCompleted", DateTime.Today);
                }
                else if (was)
                {
                    Put("DateCompleted", Store.NoDate);
                }
            }
        }

        public bool IsRecurring
        {
            get { Alive(); return pattern != null; }
        }

        /// <summary>
        /// The pattern; a new one (weekly on the due day) makes the task recurring.
        /// </summary>
        public RecurrencePattern GetRecurrencePattern()
        {
            Alive();
            if (pattern == null)
            {
                DateTime d = !Store.IsNoDate(DueDate) ? DueDate : !Store.IsNoDate(StartDate) ? StartDate : DateTime.Today;
                pattern = new RecurrencePattern(this, d, 0);
                patternDirty = true;
            }
            return pattern;
        }

        public void ClearRecurrencePattern()
        {
            Alive();
            pattern = null;
            patternDirty = false;
        }

        /// <summary>
        /// Moves DueDate (and StartDate by as much) to the next occurrence and saves; false
        /// when there is none.
        /// </summary>
        public bool SkipRecurrence()
        {
            Alive();
            if (pattern == null) return false;
            DateTime due = Store.IsNoDate(DueDate) ? pattern.PatternStartDate : DueDate;
            DateTime? next = pattern.NextAfter(due);
            if (next == null) return false;
            TimeSpan delta = next.Value - due;
            if (!Store.IsNoDate(StartDate)) Put("StartDate", StartDate + delta);
            Put("DueDate", next.Value);
            Commit();
            return true;
        }

        internal override void SaveItem()
        {
            if (pattern != null && patternDirty)
            {
                if (Store.IsNoDate(pattern.PatternStartDate))
                {
                    pattern.start = (!Store.IsNoDate(DueDate) ? DueDate : DateTime.Today).Date;
                }
                DateTime first = pattern.regenerate ? pattern.start : (pattern.Dates().Select(d => (DateTime?)d).FirstOrDefault() ?? pattern.start);
                if (!Store.IsNoDate(DueDate) && !Store.IsNoDate(StartDate)) Put("StartDate", StartDate + (first - DueDate));
                Put("DueDate", first);
            }
            patternDirty = false;
            Commit();
        }

        internal override void WriteExtra(XElement e)
        {
            if (pattern != null) e.Add(pattern.ToXml());
        }

        internal override void ReadExtra(XElement e)
        {
            XElement p = e.Element("pattern");
            if (p != null) pattern = RecurrencePattern.FromXml(this, p);
        }
    }

    /// <summary>
    /// A contact. Saving it with a Birthday or Anniversary keeps a yearly all-day calendar series
    /// for each, linked through the 804D/804E properties; a picture is an attachment
    /// "ContactPicture.jpg".
    /// </summary>
    public class ContactItem : ItemBase
    {
        private const string BirthdayTag = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/804D0102";
        private const string AnniversaryTag = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/804E0102";
        internal byte[] picture;

        internal ContactItem(Store s, MAPIFolder f) : base(s, f)
        {
        }

        internal override string Kind
        {
            get { return "contact"; }
        }

        public DateTime Birthday
        {
            get { return Get("Birthday", Store.NoDate); }
            set { Put("Birthday", value); }
        }

        public DateTime Anniversary
        {
            get { return Get("Anniversary", Store.NoDate); }
            set { Put("Anniversary", value); }
        }

        /// <summary>
        /// Title, first, middle and last name and suffix.
        /// </summary>
        public string FullName
        {
            // This property is read-only in this stub, unlike Outlook, where FullName can also be
            // set.
            get { return string.Join(" ", new[] { Title, FirstName, MiddleName, LastName, Suffix }.Where(x => x.Trim().Length > 0).Select(x => x.Trim())); }
        }

        public bool HasPicture
        {
            get { Alive(); return picture != null; }
        }

        public Attachments Attachments
        {
            get
            {
                Alive();
                // The list is built afresh on each call and can hold only the picture; in Outlook
                // a contact's attachments also include any other files attached to it.
                var list = new List<Attachment>();
                if (picture != null) list.Add(new Attachment("ContactPicture.jpg", picture));
                return new Attachments(list);
            }
        }

        /// <summary>
        /// Takes the picture from a file (replacing any earlier one).
        /// </summary>
        public void AddPicture(string Path)
        {
            Alive();
            try
            {
                picture = File.ReadAllBytes(Path);
            }
            catch (System.Exception e)
            {
                throw Store.Error("Cannot read the picture " + Path + ": " + e.Message);
            }
        }

        public void RemovePicture()
        {
            Alive();
            picture = null;
        }

        public string AssistantTelephoneNumber { get { return Str("AssistantTelephoneNumber"); } set { PutStr("AssistantTelephoneNumber", value); } }
        public string BusinessAddressCity { get { return Str("BusinessAddressCity"); } set { PutStr("BusinessAddressCity", value); } }
        public string BusinessAddressCountry { get { return Str("BusinessAddressCountry"); } set { PutStr("BusinessAddressCountry", value); } }
        public string BusinessAddressPostalCode { get { return Str("BusinessAddressPostalCode"); } set { PutStr("BusinessAddressPostalCode", value); } }
        public string BusinessAddressState { get { return Str("BusinessAddressState"); } set { PutStr("BusinessAddressState", value); } }
        public string BusinessAddressStreet { get { return Str("BusinessAddressStreet"); } set { PutStr("BusinessAddressStreet", value); } }
        public string BusinessFaxNumber { get { return Str("BusinessFaxNumber"); } set { PutStr("BusinessFaxNumber", value); } }
        public string BusinessTelephoneNumber { get { return Str("BusinessTelephoneNumber"); } set { PutStr("BusinessTelephoneNumber", value); } }
        public string CallbackTelephoneNumber { get { return Str("CallbackTelephoneNumber"); } set { PutStr("CallbackTelephoneNumber", value); } }
        public string CarTelephoneNumber { get { return Str("CarTelephoneNumber"); } set { PutStr("CarTelephoneNumber", value); } }
        public string CompanyMainTelephoneNumber { get { return Str("CompanyMainTelephoneNumber"); } set { PutStr("CompanyMainTelephoneNumber", value); } }
        public string CompanyName { get { return Str("CompanyName"); } set { PutStr("CompanyName", value); } }
        public string Department { get { return Str("Department"); } set { PutStr("Department", value); } }
        public string Email1Address { get { return Str("Email1Address"); } set { PutStr("Email1Address", value); } }
        public string Email2Address { get { return Str("Email2Address"); } set { PutStr("Email2Address", value); } }
        public string Email3Address { get { return Str("Email3Address"); } set { PutStr("Email3Address", value); } }
        public string FirstName { get { return Str("FirstName"); } set { PutStr("FirstName", value); } }
        public string HomeAddressCity { get { return Str("HomeAddressCity"); } set { PutStr("HomeAddressCity", value); } }
        public string HomeAddressCountry { get { return Str("HomeAddressCountry"); } set { PutStr("HomeAddressCountry", value); } }
        public string HomeAddressPostalCode { get { return Str("HomeAddressPostalCode"); } set { PutStr("HomeAddressPostalCode", value); } }
        public string HomeAddressState { get { return Str("HomeAddressState"); } set { PutStr("HomeAddressState", value); } }
        public string HomeAddressStreet { get { return Str("HomeAddressStreet"); } set { PutStr("HomeAddressStreet", value); } }
        public string HomeFaxNumber { get { return Str("HomeFaxNumber"); } set { PutStr("HomeFaxNumber", value); } }
        public string HomeTelephoneNumber { get { return Str("HomeTelephoneNumber"); } set { PutStr("HomeTelephoneNumber", value); } }
        public string ISDNNumber { get { return Str("ISDNNumber"); } set { PutStr("ISDNNumber", value); } }
        public string JobTitle { get { return Str("JobTitle"); } set { PutStr("JobTitle", value); } }
        public string LastName { get { return Str("LastName"); } set { PutStr("LastName", value); } }
        public string MiddleName { get { return Str("MiddleName"); } set { PutStr("MiddleName", value); } }
        public string MobileTelephoneNumber { get { return Str("MobileTelephoneNumber"); } set { PutStr("MobileTelephoneNumber", value); } }
        public string OfficeLocation { get { return Str("OfficeLocation"); } set { PutStr("OfficeLocation", value); } }
        public string OtherAddressCity { get { return Str("OtherAddressCity"); } set { PutStr("OtherAddressCity", value); } }
        public string OtherAddressCountry { get { return Str("OtherAddressCountry"); } set { PutStr("OtherAddressCountry", value); } }
        public string OtherAddressPostalCode { get { return Str("OtherAddressPostalCode"); } set { PutStr("OtherAddressPostalCode", value); } }
        public string OtherAddressState { get { return Str("OtherAddressState"); } set { PutStr("OtherAddressState", value); } }
        public string OtherAddressStreet { get { return Str("OtherAddressStreet"); } set { PutStr("OtherAddressStreet", value); } }
        public string OtherFaxNumber { get { return Str("OtherFaxNumber"); } set { PutStr("OtherFaxNumber", value); } }
        public string OtherTelephoneNumber { get { return Str("OtherTelephoneNumber"); } set { PutStr("OtherTelephoneNumber", value); } }
        public string PagerNumber { get { return Str("PagerNumber"); } set { PutStr("PagerNumber", value); } }
        public string RadioTelephoneNumber { get { return Str("RadioTelephoneNumber"); } set { PutStr("RadioTelephoneNumber", value); } }
        public string Spouse { get { return Str("Spouse"); } set { PutStr("Spouse", value); } }
        public string Suffix { get { return Str("Suffix"); } set { PutStr("Suffix", value); } }
        public string TelexNumber { get { return Str("TelexNumber"); } set { PutStr("TelexNumber", value); } }
        public string Title { get { return Str("Title"); } set { PutStr("Title", value); } }
        public string TTYTDDTelephoneNumber { get { return Str("TTYTDDTelephoneNumber"); } set { PutStr("TTYTDDTelephoneNumber", value); } }
        public string WebPage { get { return Str("WebPage"); } set { PutStr("WebPage", value); } }
        public string YomiCompanyName { get { return Str("YomiCompanyName"); } set { PutStr("YomiCompanyName", value); } }
        public string YomiFirstName { get { return Str("YomiFirstName"); } set { PutStr("YomiFirstName", value); } }
        public string YomiLastName { get { return Str("YomiLastName"); } set { PutStr("YomiLastName", value); } }

        internal override void SaveItem()
        {
            special(BirthdayTag, Birthday, "Birthday");
            special(AnniversaryTag, Anniversary, "Anniversary");
            Commit();
        }

        /// <summary>
        /// Creates, moves or deletes the yearly series of one special date.
        /// </summary>
        private void special(string tag, DateTime date, string what)
        {
            AppointmentItem ev = null;
            object v;
            ItemBase it;
            if (mapi.TryGetValue(tag, out v) && v is byte[] && store.ById.TryGetValue(Store.Hex((byte[])v), out it)) ev = it as AppointmentItem;
            if (Store.IsNoDate(date))
            {
                if (ev != null) ev.Delete();
                mapi.Remove(tag);
                return;
            }
            date = date.Date;
            if (ev != null && ev.pattern != null && ev.pattern.start.Month == date.Month && ev.pattern.start.Day == date.Day) return;
            if (ev == null)
            {
                ev = new AppointmentItem(store, store.Folders[(int)OlDefaultFolders.olFolderCalendar]);
                ev.InitNew();
            }
            string name = FullName.Length > 0 ? FullName : CompanyName;
            ev.Subject = name + "'s " + what;
            ev.AllDayEvent = true;
            ev.BusyStatus = OlBusyStatus.olFree;
            ev.ReminderSet = false;
            ev.ClearRecurrencePattern();
            ev.Start = date;
            ev.Duration = 1440;
            RecurrencePattern rp = ev.GetRecurrencePattern();
            rp.RecurrenceType = OlRecurrenceType.olRecursYearly;
            rp.Interval = 12;
            rp.DayOfMonth = date.Day;
            rp.MonthOfYear = date.Month;
            rp.PatternStartDate = date;
            rp.NoEndDate = true;
            ev.Save();
            mapi[tag] = Store.FromHex(ev.EntryID);
        }

        internal override void WriteExtra(XElement e)
        {
            if (picture != null) e.Add(new XElement("picture", Convert.ToBase64String(picture)));
        }

        internal override void ReadExtra(XElement e)
        {
            XElement p = e.Element("picture");
            if (p != null) picture = Convert.FromBase64String(p.Value);
        }
    }

    /// <summary>
    /// The attachments of an item.
    /// </summary>
    public class Attachments : IEnumerable
    {
        private readonly List<Attachment> list;

        internal Attachments(List<Attachment> l)
        {
            list = l;
        }

        /// <summary>
        /// Enumeration is all this stub offers; Outlook's Attachments collection also has Count, an
        /// Item indexer, Add and Remove.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }

    /// <summary>
    /// An attached file (by value).
    /// </summary>
    public class Attachment
    {
        private readonly string name;
        private readonly byte[] data;

        internal Attachment(string n, byte[] d)
        {
            name = n;
            data = d;
        }

        public string FileName
        {
            get { return name; }
        }

        public OlAttachmentType Type
        {
            get { return OlAttachmentType.olByValue; }
        }

        public void SaveAsFile(string Path)
        {
            File.WriteAllBytes(Path, data);
        }
    }
}
