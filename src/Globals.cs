using System;
using System.Globalization;

namespace Functions
{
    public static class Globals
    {
        /// <summary>
        /// 1234567 gives "1,234,567", whatever the culture.
        /// </summary>
        public static string FormatNum(int num)
        {
            return num.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// How long ago date was, in the largest whole unit: "just now", "5 minutes ago", "1 hour ago",
        /// "3 days ago", "2 months ago", "1 year ago".
        /// </summary>
        public static string GetRelativeTime(DateTime date)
        {
            TimeSpan span = DateTime.UtcNow - date.ToUniversalTime();
            if (span.TotalMinutes < 1)
                return "just now";
            if (span.TotalHours < 1)
                return Ago((int)span.TotalMinutes, "minute");
            if (span.TotalDays < 1)
                return Ago((int)span.TotalHours, "hour");
            if (span.TotalDays < 30)
                return Ago((int)span.TotalDays, "day");
            if (span.TotalDays < 365)
                return Ago((int)span.TotalDays / 30, "month");
            return Ago((int)span.TotalDays / 365, "year");
        }

        private static string Ago(int count, string unit)
        {
            return count + " " + unit + (count == 1 ? "" : "s") + " ago";
        }
    }
}
