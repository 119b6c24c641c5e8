/*
 * Pins down date text conversions. A far-future date stands for no date and maps to empty text.
 * ISO strings are written in UTC and parse back to local time. Phone time zones are matched to
 * system ones.
 */
using System;
using BelraTix.Model;
using Xunit;

namespace BelraTix.Tests
{
    public class DateUtilsTests
    {
        /// <summary>
        /// The value null and empty input parse to, and which each formatter below turns into empty
        /// text.
        /// </summary>
        private static readonly DateTime None = new DateTime(4501, 1, 1);

        [Fact]
        public void noDateIsEmptyTextBothWays()
        {
            Assert.Equal(None, DateUtils.StringToDate(null));
            Assert.Equal(None, DateUtils.StringToDate(""));
            Assert.Equal("", DateUtils.DateToIsoString(None));
            Assert.Equal("", DateUtils.DateToIsoStringWN(None, true));
            Assert.Equal("", DateUtils.DateToString(None));
            Assert.Equal("", DateUtils.DateToStringDateOnly(None));
        }

        [Fact]
        public void isoStringsKeepTheInstantAndAllDayKeepsTheDay()
        {
            DateTime local = new DateTime(2024, 7, 15, 9, 30, 0, DateTimeKind.Local);
            string iso = DateUtils.DateToIsoString(local);
            // ISO output ends in +00:00, so it is written as UTC, yet parsing it gives back the
            // same local time.
            Assert.EndsWith("+00:00", iso);
            Assert.Equal(local.ToUniversalTime(), DateTime.Parse(iso).ToUniversalTime());
            Assert.Equal(local, DateUtils.StringToDate(iso));
            Assert.Equal(local, DateUtils.StringToDate(DateUtils.DateToIsoStringWN(local)));
            Assert.Equal("2024-07-15", DateUtils.DateToIsoString(local, true));
            Assert.Equal("2024-07-15", DateUtils.DateToStringDateOnly(local));
            Assert.Equal("2024-07-15T09:30:00", DateUtils.DateToString(local));
            // Offsets are honoured: 09:30 at +02:00 and 07:30 Z are the same instant and parse to
            // equal values.
            Assert.Equal(DateUtils.StringToDate("2024-07-15T09:30:00+02:00"), DateUtils.StringToDate("2024-07-15T07:30:00Z"));
        }

        [Fact]
        public void phoneTimeZoneIsFoundAndUnknownOnesGiveNull()
        {
            string id = DateUtils.guessTimeZone(TimeZoneInfo.Local.Id);
            // The guessed id only has to share the local zone's base UTC offset, not be the same
            // id.
            Assert.Equal(TimeZoneInfo.Local.BaseUtcOffset, TimeZoneInfo.FindSystemTimeZoneById(id).BaseUtcOffset);
            Assert.Null(DateUtils.guessTimeZone("Mars/Olympus"));
            Assert.Null(DateUtils.guessTimeZone(""));
        }
    }
}
