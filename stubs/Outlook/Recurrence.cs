// Plain in-memory stand-in for the Outlook object model used by OController (Outlook is a host program
// that cannot run here); this is not the real interop assembly. This file: recurrence patterns of
// appointments and tasks, their occurrences and exceptions.
namespace Microsoft.Office.Interop.Outlook
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// A recurrence pattern. Dates and StartTime are wall clock in the appointment's start time
    /// zone (local when none). Yearly patterns count Interval in months when it is 12 or more
    /// (Outlook reports 12 for "every year"), else in years. The end is either a count
    /// (Occurrences) or a date (PatternEndDate), whichever was set last; the other is derived.
    /// </summary>
    public class RecurrencePattern
    {
        private static readonly DateTime TimeBase = new DateTime(1899, 12, 30);
        internal readonly ItemBase owner;
        internal OlRecurrenceType type = OlRecurrenceType.olRecursWeekly;
        internal DateTime start;
        internal TimeSpan startTime;
        internal int duration;
        internal int dayOfMonth;
        internal int dayOfWeekMask;
        internal int interval = 1;
        internal int instance = 1;
        internal int monthOfYear;
        internal bool noEnd = true;
        internal bool byCount = true;
        internal int occurrences = 10;
        internal DateTime end = Store.NoDate;
        internal bool regenerate;
        internal readonly List<Exception> exceptions = new List<Exception>();

        /// <summary>
        /// A weekly pattern on the day of <paramref name="first"/>, without end.
        /// </summary>
        internal RecurrencePattern(ItemBase o, DateTime first, int minutes)
        {
            owner = o;
            start = first.Date;
            startTime = new TimeSpan(first.Hour, first.Minute, 0);
            duration = minutes;
            dayOfWeekMask = 1 << (int)first.DayOfWeek;
            dayOfMonth = first.Day;
            monthOfYear = first.Month;
            instance = Math.Min((first.Day - 1) / 7 + 1, 4);
        }

        public OlRecurrenceType RecurrenceType
        {
            get { return type; }
            set { changed(); type = value; }
        }

        public DateTime PatternStartDate
        {
            get { return start; }
            set { changed(); start = Store.Local(value).Date; }
        }

        /// <summary>
        /// The occurrences' start time (date part 1899-12-30).
        /// </summary>
        public DateTime StartTime
        {
            get { return TimeBase + startTime; }
            set { changed(); startTime = new TimeSpan(value.Hour, value.Minute, 0); }
        }

        /// <summary>
        /// StartTime plus Duration; setting it changes Duration.
        /// </summary>
        public DateTime EndTime
        {
            get { return TimeBase + TimeSpan.FromMinutes((startTime.TotalMinutes + duration) % 1440); }
            set
            {
                changed();
                int m = (int)(new TimeSpan(value.Hour, value.Minute, 0) - startTime).TotalMinutes;
                duration = m < 0 ? m + 1440 : m;
            }
        }

        /// <summary>
        /// Minutes.
        /// </summary>
        public int Duration
        {
            get { return duration; }
            set { changed(); duration = Math.Max(0, value); }
        }

        public int DayOfMonth
        {
            get { return dayOfMonth; }
            set { changed(); dayOfMonth = value; }
        }

        public OlDaysOfWeek DayOfWeekMask
        {
            get { return (OlDaysOfWeek)dayOfWeekMask; }
            set { changed(); dayOfWeekMask = (int)value & 127; }
        }

        public int Interval
        {
            get { return interval; }
            set { changed(); interval = value; }
        }

        public int Instance
        {
            get { return instance; }
            set { changed(); instance = value; }
        }

        public int MonthOfYear
        {
            get { return monthOfYear; }
            set { changed(); monthOfYear = value; }
        }

        public bool Regenerate
        {
            get { return regenerate; }
            set { changed(); regenerate = value; }
        }

        public bool NoEndDate
        {
            get { return noEnd; }
            set { changed(); noEnd = value; }
        }

        /// <summary>
        /// Last date of the series (4501-01-01 without end).
        /// </summary>
        public DateTime PatternEndDate
        {
            get
            {
                if (noEnd) return Store.NoDate;
                if (!byCount) return end;
                return Dates().Select(d => (DateTime?)d).LastOrDefault() ?? start;
            }
            set
            {
                changed();
                if (Store.IsNoDate(value))
                {
                    noEnd = true;
                    return;
                }
                noEnd = false;
                byCount = false;
                end = Store.Local(value).Date;
            }
        }

        public int Occurrences
        {
            get
            {
                if (noEnd) return 0;
                return byCount ? occurrences : Dates().Count();
            }
            set
            {
                changed();
                noEnd = false;
                byCount = true;
                occurrences = Math.Max(1, value);
            }
        }

        public Exceptions Exceptions
        {
            get { owner.Alive(); return new Exceptions(exceptions); }
        }

        /// <summary>
        /// The occurrence starting at this local time, or on this day when the time is 00:00.
        /// A changed occurrence is found by its current start. Throws when there is none or it was
        /// deleted.
        /// </summary>
        public AppointmentItem GetOccurrence(DateTime StartDate)
        {
            owner.Alive();
            var master = owner as AppointmentItem;
            if (master == null) throw Store.Error("Only appointments have occurrences.");
            DateTime dt = Store.Local(StartDate);
            bool anyTime = dt.TimeOfDay == TimeSpan.Zero;
            Func<DateTime, bool> hit = s => s == dt || (anyTime && s.Date == dt.Date);
            foreach (var ex in exceptions)
            {
                if (!ex.deleted && hit(ex.item.Start)) return ex.item;
            }
            foreach (DateTime d in Dates())
            {
                DateTime s = ToLocal(d + startTime);
                if (s > dt.Date.AddDays(2)) break;
                if (!hit(s)) continue;
                Exception ex = Find(s);
                if (ex == null) return master.MakeOccurrence(s);
                if (!ex.deleted) return ex.item;
            }
            throw Store.Error("You changed one of the recurrences of this item, and this instance no longer exists.");
        }

        private void changed()
        {
            owner.Alive();
            var t = owner as TaskItem;
            if (t != null) t.patternDirty = true;
        }

        internal Exception Find(DateTime original)
        {
            return exceptions.FirstOrDefault(e => e.original == original);
        }

        internal void SetException(Exception e)
        {
            exceptions.RemoveAll(x => x.original == e.original);
            exceptions.Add(e);
            exceptions.Sort((a, b) => a.original.CompareTo(b.original));
        }

        /// <summary>
        /// Local time of a wall-clock time in the owner's start time zone.
        /// </summary>
        internal DateTime ToLocal(DateTime wall)
        {
            var a = owner as AppointmentItem;
            TimeZoneInfo z = a == null ? null : a.Zone;
            if (z == null) return wall;
            try
            {
                return Store.Local(TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(wall, DateTimeKind.Unspecified), z, TimeZoneInfo.Local));
            }
            catch (ArgumentException)
            {
                return wall;
            }
        }

        /// <summary>
        /// Wall clock in the owner's start time zone of a local time.
        /// </summary>
        internal DateTime FromLocal(DateTime local)
        {
            var a = owner as AppointmentItem;
            TimeZoneInfo z = a == null ? null : a.Zone;
            if (z == null) return local;
            try
            {
                return Store.Local(TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeZoneInfo.Local, z));
            }
            catch (ArgumentException)
            {
                return local;
            }
        }

        /// <summary>
        /// Local start of the first occurrence.
        /// </summary>
        internal DateTime FirstStart()
        {
            DateTime d = Dates().Select(x => (DateTime?)x).FirstOrDefault() ?? start;
            return ToLocal(d + startTime);
        }

        /// <summary>
        /// The next occurrence date after <paramref name="d"/> (regenerating: one interval on).
        /// </summary>
        internal DateTime? NextAfter(DateTime d)
        {
            d = d.Date;
            if (!regenerate) return Dates().Where(x => x > d).Select(x => (DateTime?)x).FirstOrDefault();
            int iv = Math.Max(1, interval);
            switch (type)
            {
                case OlRecurrenceType.olRecursDaily: return d.AddDays(iv);
                case OlRecurrenceType.olRecursWeekly: return d.AddDays(7 * iv);
                case OlRecurrenceType.olRecursYearly:
                case OlRecurrenceType.olRecursYearNth: return d.AddYears(iv >= 12 ? iv / 12 : iv);
                default: return d.AddMonths(iv);
            }
        }

        /// <summary>
        /// The occurrence dates in order, from PatternStartDate to the end of the series.
        /// </summary>
        internal IEnumerable<DateTime> Dates()
        {
            if (Store.IsNoDate(start) || start.Year < 2) yield break;
            DateTime last = noEnd || byCount ? Store.NoDate.AddDays(-1) : end;
            int limit = noEnd || !byCount ? int.MaxValue : occurrences;
            int count = 0;
            foreach (DateTime d in candidates())
            {
                if (d < start) continue;
                if (d > last || count >= limit) yield break;
                count++;
                yield return d;
            }
        }

        private IEnumerable<DateTime> candidates()
        {
            int iv = Math.Max(1, interval);
            int mask = dayOfWeekMask != 0 ? dayOfWeekMask : 1 << (int)start.DayOfWeek;
            int dom = dayOfMonth > 0 ? dayOfMonth : start.Day;
            int moy = monthOfYear >= 1 && monthOfYear <= 12 ? monthOfYear : start.Month;
            int years = iv >= 12 ? iv / 12 : iv;
            switch (type)
            {
                case OlRecurrenceType.olRecursDaily:
                    for (DateTime d = start; d.Year < 4501; d = d.AddDays(iv)) yield return d;
                    break;
                case OlRecurrenceType.olRecursWeekly:
                    for (DateTime w = start.AddDays(-(int)start.DayOfWeek); w.Year < 4501; w = w.AddDays(7 * iv))
                    {
                        for (int i = 0; i < 7; i++)
                        {
                            if ((mask & (1 << i)) != 0) yield return w.AddDays(i);
                        }
                    }
                    break;
                case OlRecurrenceType.olRecursMonthly:
                    for (DateTime m = new DateTime(start.Year, start.Month, 1); m.Year < 4501; m = m.AddMonths(iv))
                    {
                        yield return m.AddDays(Math.Min(dom, DateTime.DaysInMonth(m.Year, m.Month)) - 1);
                    }
                    break;
                case OlRecurrenceType.olRecursMonthNth:
                    for (DateTime m = new DateTime(start.Year, start.Month, 1); m.Year < 4501; m = m.AddMonths(iv))
                    {
                        DateTime? d = nth(m, mask);
                        if (d != null) yield return d.Value;
                    }
                    break;
                case OlRecurrenceType.olRecursYearly:
                    for (int y = start.Year; y < 4501; y += years)
                    {
                        yield return new DateTime(y, moy, Math.Min(dom, DateTime.DaysInMonth(y, moy)));
                    }
                    break;
                case OlRecurrenceType.olRecursYearNth:
                    for (int y = start.Year; y < 4501; y += years)
                    {
                        DateTime? d = nth(new DateTime(y, moy, 1), mask);
                        if (d != null) yield return d.Value;
                    }
                    break;
            }
        }

        /// <summary>
        /// The Instance-th day of the month matching the mask (Instance 5: the last).
        /// </summary>
        private DateTime? nth(DateTime month, int mask)
        {
            var days = Enumerable.Range(0, DateTime.DaysInMonth(month.Year, month.Month)).Select(i => month.AddDays(i))
                .Where(d => (mask & (1 << (int)d.DayOfWeek)) != 0).ToList();
            if (days.Count == 0) return null;
            return instance >= 5 || instance > days.Count ? days[days.Count - 1] : days[Math.Max(1, instance) - 1];
        }

        /// <summary>
        /// Persistence that only this stub has, since the interop RecurrencePattern has no XML
        /// members: every field is written as an attribute of a pattern element, with DateTime and
        /// TimeSpan values stored as ticks, and each exception becomes a child element holding its
        /// original start and deleted flag, plus the changed item's own XML when it was not
        /// deleted.
        /// </summary>
        internal XElement ToXml()
        {
            var e = new XElement("pattern",
                new XAttribute("type", (int)type), new XAttribute("start", start.Ticks), new XAttribute("startTime", startTime.Ticks),
                new XAttribute("duration", duration), new XAttribute("dayOfMonth", dayOfMonth), new XAttribute("dayOfWeekMask", dayOfWeekMask),
                new XAttribute("interval", interval), new XAttribute("instance", instance), new XAttribute("monthOfYear", monthOfYear),
                new XAttribute("noEnd", noEnd), new XAttribute("byCount", byCount), new XAttribute("occurrences", occurrences),
                new XAttribute("end", end.Ticks), new XAttribute("regenerate", regenerate));
            foreach (var x in exceptions)
            {
                var xe = new XElement("exception", new XAttribute("original", x.original.Ticks), new XAttribute("deleted", x.deleted));
                if (!x.deleted) xe.Add(x.item.ToXml());
                e.Add(xe);
            }
            return e;
        }

        /// <summary>
        /// Reverses ToXml, which is also stub-only: the constructor is called with NoDate only to
        /// get an instance, and its derived fields are all overwritten from the attributes. A
        /// changed occurrence's item is loaded again and tied back to the master and its original
        /// start only when the owner is an AppointmentItem. With any other owner, every exception
        /// is rebuilt as deleted, whatever its saved flag.
        /// </summary>
        internal static RecurrencePattern FromXml(ItemBase owner, XElement e)
        {
            var p = new RecurrencePattern(owner, Store.NoDate, 0)
            {
                type = (OlRecurrenceType)(int)e.Attribute("type"),
                start = new DateTime((long)e.Attribute("start")),
                startTime = new TimeSpan((long)e.Attribute("startTime")),
                duration = (int)e.Attribute("duration"),
                dayOfMonth = (int)e.Attribute("dayOfMonth"),
                dayOfWeekMask = (int)e.Attribute("dayOfWeekMask"),
                interval = (int)e.Attribute("interval"),
                instance = (int)e.Attribute("instance"),
                monthOfYear = (int)e.Attribute("monthOfYear"),
                noEnd = (bool)e.Attribute("noEnd"),
                byCount = (bool)e.Attribute("byCount"),
                occurrences = (int)e.Attribute("occurrences"),
                end = new DateTime((long)e.Attribute("end")),
                regenerate = (bool)e.Attribute("regenerate")
            };
            var master = owner as AppointmentItem;
            foreach (var xe in e.Elements("exception"))
            {
                var original = new DateTime((long)xe.Attribute("original"));
                AppointmentItem item = null;
                if (!(bool)xe.Attribute("deleted") && master != null)
                {
                    item = (AppointmentItem)ItemBase.Load(owner.store, owner.folder, xe.Element("item"));
                    item.master = master;
                    item.originalStart = original;
                }
                p.exceptions.Add(new Exception(original, item == null, item));
            }
            return p;
        }
    }

    /// <summary>
    /// The exceptions (changed or deleted occurrences) of a pattern, 1-based, by original date.
    /// </summary>
    public class Exceptions
    {
        private readonly List<Exception> list;

        internal Exceptions(List<Exception> l)
        {
            list = l.ToList();
        }

        public int Count
        {
            get { return list.Count; }
        }

        public Exception this[object Index]
        {
            get
            {
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > list.Count) throw Store.Error("Array index out of bounds.");
                return list[i - 1];
            }
        }
    }

    /// <summary>
    /// One changed or deleted occurrence. A deleted one has OriginalDate at 00:00 of its day and
    /// no AppointmentItem (reading it throws).
    /// </summary>
    public class Exception
    {
        internal readonly DateTime original;
        internal readonly bool deleted;
        internal AppointmentItem item;

        internal Exception(DateTime originalStart, bool isDeleted, AppointmentItem changed)
        {
            original = originalStart;
            deleted = isDeleted;
            item = changed;
        }

        public DateTime OriginalDate
        {
            get { return deleted ? original.Date : original; }
        }

        public bool Deleted
        {
            get { return deleted; }
        }

        public AppointmentItem AppointmentItem
        {
            get
            {
                if (deleted) throw Store.Error("The occurrence was deleted.");
                return item;
            }
        }
    }
}
