/*
 * Holds the pure date rules behind the Christmas decision: which day to judge, whether the mode
 * and that day mean on, and the reason text that goes with the result.
 */
using System;
using System.Globalization;

namespace HolidayShared
{
    internal static class Season
    {
        // 1 December to 6 January.
        internal static bool IsChristmas(DateTime day)
        {
            // Both ends are inclusive: 6 January counts, 7 January does not, and every December
            // day does.
            return day.Month == 12 || (day.Month == 1 && day.Day <= 6);
        }

        internal static bool Decide(ChristmasMode mode, DateTime today)
        {
            // On wins outright, Auto follows the date, and any other mode gives false.
            return mode == ChristmasMode.On || (mode == ChristmasMode.Auto && IsChristmas(today));
        }

        /// <summary>Blank reads as now; "12-24" takes this year's; a full date takes that one.</summary>
        internal static DateTime Today(string testDate, DateTime now, out bool overridden)
        {
            overridden = TryParse(testDate, now, out DateTime forcedDate);
            return overridden ? forcedDate : now.Date;
        }

        internal static bool TryParse(string testDate, DateTime now, out DateTime day)
        {
            day = default(DateTime);
            var t = (testDate ?? "").Trim();
            if (t.Length == 0)
                return false;
            if (DateTime.TryParseExact(t, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
                return true;
            // A month-day gets now's year put in front, so 02-29 in a non-leap year fails and the
            // real date is used instead.
            if (DateTime.TryParseExact(now.Year + "-" + t, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
                return true;
            return false;
        }

        internal static string Why(ChristmasMode mode, DateTime today, bool overridden)
        {
            if (mode == ChristmasMode.On)
                return "set to On";
            if (mode == ChristmasMode.Off)
                return "set to Off";
            // Invariant culture keeps the text as, say, 24 Dec whatever the machine's locale.
            var date = today.ToString("d MMM", CultureInfo.InvariantCulture) + (overridden ? " (test date)" : "");
            return IsChristmas(today)
                ? "Auto, " + date + " is in 1 Dec to 6 Jan"
                : "Auto, " + date + " is outside 1 Dec to 6 Jan";
        }
    }
}
