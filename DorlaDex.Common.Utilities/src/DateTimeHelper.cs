/*
 * Formats the current local date and time with the current culture's short patterns, followed by
 * an abbreviation of the local time zone name.
 */
namespace DorlaDex.Common.Utilities
{
    using System;
    using System.Globalization;
    using System.Linq;

    public static class DateTimeHelper
    {
        public static string GetCurrentLocalTimeFormatted()
        {
            var now = DateTime.Now;
            var localTimeZone = TimeZoneInfo.Local;
            // Takes whichever zone name is in effect now, then keeps the first letter of each
            // space-separated word, so Pacific Daylight Time becomes PDT.
            var timeZoneName = localTimeZone.IsDaylightSavingTime(now)
                ? localTimeZone.DaylightName
                : localTimeZone.StandardName;

            var timeZoneWords = timeZoneName.Split(' ').ToList();
            var timeZoneAbbreviation = string.Join("", timeZoneWords.Select(x => x.First()));
            return $"{now.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern)} " +
                   $"{now.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern)} {timeZoneAbbreviation}";
        }
    }
}
