using System;
using System.Globalization;
using System.Linq;

namespace BelraTix.Model
{
    /// <summary>
    /// Date strings exchanged with the phone, and time-zone lookups. All formats are invariant:
    /// <list type="bullet">
    /// <item>DateToIsoString: the instant in UTC, "yyyy-MM-ddTHH:mm:ss+00:00".</item>
    /// <item>DateToIsoStringWN ("without normalising"): the value's own wall clock and offset,
    /// "yyyy-MM-ddTHH:mm:ss+hh:mm" (local offset, or +00:00 for a UTC value).</item>
    /// <item>All-day dates and DateToStringDateOnly: the wall-clock date, "yyyy-MM-dd".</item>
    /// <item>DateToString: the floating wall clock without offset, "yyyy-MM-ddTHH:mm:ss".</item>
    /// </list>
    /// Outlook's "no date" (4501-01-01) is written as "", and "" or null is read back as it.
    /// </summary>
    static class DateUtils
    {
        private static readonly DateTime NoneDate = new DateTime(4501, 1, 1);
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private const string DateFormat = "yyyy'-'MM'-'dd";
        private const string DateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss";

        /// <summary>
        /// Parses any of the formats above. A string with an offset is converted to local time;
        /// one without is taken as local wall clock. Null, blank or unparsable text gives 4501-01-01.
        /// </summary>
        public static DateTime StringToDate(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return NoneDate;
            DateTime d;
            if (!DateTime.TryParse(s.Trim(), Inv, DateTimeStyles.AllowWhiteSpaces, out d))
            {
                log4net.LogManager.GetLogger("DateUtils").Warn("unparsable date '" + s + "' taken as no date");
                return NoneDate;
            }
            return isNone(d) ? NoneDate : d;
        }

        /// <summary>
        /// The instant in UTC with "+00:00"; all-day gives the date only. Unspecified counts as local.
        /// </summary>
        public static string DateToIsoString(DateTime d, bool allday = false)
        {
            if (isNone(d)) return "";
            if (allday) return d.ToString(DateFormat, Inv);
            return format(d.ToUniversalTime(), TimeSpan.Zero);
        }

        /// <summary>
        /// Like DateToIsoString but not normalised to UTC: the wall clock as given, with its offset.
        /// </summary>
        public static string DateToIsoStringWN(DateTime d, bool allday = false)
        {
            if (isNone(d)) return "";
            if (allday) return d.ToString(DateFormat, Inv);
            return format(d, d.Kind == DateTimeKind.Utc ? TimeSpan.Zero : TimeZoneInfo.Local.GetUtcOffset(d));
        }

        /// <summary>
        /// Wall clock without offset (contact birthday, anniversary), so the day never shifts.
        /// </summary>
        public static string DateToString(DateTime d)
        {
            return isNone(d) ? "" : d.ToString(DateTimeFormat, Inv);
        }

        /// <summary>
        /// Date part only (task dates).
        /// </summary>
        public static string DateToStringDateOnly(DateTime d)
        {
            return isNone(d) ? "" : d.ToString(DateFormat, Inv);
        }

        /// <summary>
        /// Midnight of the same day, keeping the Kind.
        /// </summary>
        public static DateTime OnlyDateFromDT(DateTime d)
        {
            return d.Date;
        }

        /// <summary>
        /// Maps Outlook's zone description, e.g. "(UTC+01:00) Amsterdam, Berlin, …", to a system
        /// zone id: by id or display name (Windows), else by a listed city (IANA ids). "" if none.
        /// </summary>
        public static string findTimeZoneByName(string description)
        {
            if (string.IsNullOrWhiteSpace(description)) return "";
            string desc = description.Trim();
            string names = namesPart(desc);
            // Mono leaves the local zone (e.g. "Etc/UTC") out of the system list.
            var zones = TimeZoneInfo.GetSystemTimeZones().Concat(new[] { TimeZoneInfo.Local });
            TimeZoneInfo z = zones.FirstOrDefault(t => eq(t.Id, desc) || eq(t.DisplayName, desc) || eq(t.StandardName, desc))
                ?? zones.FirstOrDefault(t => names.Length > 0 && eq(namesPart(t.DisplayName), names));
            foreach (string city in names.Split(','))
            {
                if (z != null) break;
                string c = "/" + city.Trim().Replace(' ', '_');
                if (c.Length > 1) z = zones.FirstOrDefault(t => t.Id.EndsWith(c, StringComparison.OrdinalIgnoreCase));
            }
            return z == null ? "" : z.Id;
        }

        /// <summary>
        /// Maps the phone's zone (an IANA id such as "Europe/Berlin") to a system zone id: by id,
        /// then by name, then by the city in a Windows display name. Null if nothing fits.
        /// </summary>
        public static string guessTimeZone(string tz)
        {
            if (string.IsNullOrWhiteSpace(tz)) return null;
            string id = tz.Trim();
            string last = id.Substring(id.LastIndexOf('/') + 1);
            string city = last.Replace('_', ' ');
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id).Id;
            }
            catch (Exception)
            {
                // not a system id here (e.g. an IANA id on Windows): look the zone up by name
            }
            var zones = TimeZoneInfo.GetSystemTimeZones();
            TimeZoneInfo z = zones.FirstOrDefault(t => eq(t.Id, id))
                ?? zones.FirstOrDefault(t => eq(t.Id, last) || eq(t.StandardName, id) || eq(t.DisplayName, id))
                ?? zones.FirstOrDefault(t => namesPart(t.DisplayName).Split(',').Any(n => eq(n.Trim(), city)));
            return z == null ? null : z.Id;
        }

        private static bool isNone(DateTime d)
        {
            return (d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d) >= NoneDate;
        }

        private static string format(DateTime d, TimeSpan offset)
        {
            return d.ToString(DateTimeFormat, Inv) + (offset < TimeSpan.Zero ? "-" : "+") + offset.Duration().ToString("hh':'mm", Inv);
        }

        /// <summary>
        /// The text after the "(UTC+01:00)" prefix of a Windows display name.
        /// </summary>
        private static string namesPart(string displayName)
        {
            string s = displayName ?? "";
            return s.StartsWith("(", StringComparison.Ordinal) && s.IndexOf(')') > 0 ? s.Substring(s.IndexOf(')') + 1).Trim() : s.Trim();
        }

        private static bool eq(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
