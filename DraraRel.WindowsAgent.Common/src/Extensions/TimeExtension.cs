/*
 * Turns a count of seconds into words. For example, 3725 gives "1 hour 2 minutes 5 seconds" and 60
 * gives "1 minute".
 */
using System;

namespace DraraRel.WindowsAgent.Common.Extensions
{
    public static class TimeExtension
    {
        public static string ToText(this int @this)
        {
            var timeSpan = TimeSpan.FromSeconds(@this);
            var result = timeSpan.Seconds != 0 ? $"{timeSpan.Seconds} {(timeSpan.Seconds == 1 ? "second" : "seconds")}" : string.Empty;
            result = timeSpan.Minutes != 0 ? $"{timeSpan.Minutes} {(timeSpan.Minutes == 1 ? "minute" : "minutes")} {result}".Trim() : result;
            result = timeSpan.Hours != 0 ? $"{timeSpan.Hours} {(timeSpan.Hours == 1 ? "hour" : "hours")} {result}".Trim() : result;

            // Zero leaves every part empty, so the fallback "0 seconds" is returned.
            return result.IsNotEmpty() ? result : "0 seconds";
        }
    }
}
