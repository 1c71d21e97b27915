/*
 * Converts a Unix timestamp in seconds to UTC and tells whether it is now or later, so the current
 * instant counts as future.
 */
using System;

namespace GalriTro.RadarTools.Utilities
{
    internal sealed class DateTimeHelpers
    {
        internal static bool IsFutureDateTime(int epochInSeconds)
        {
            return GetDateTimeFromEpoch(epochInSeconds) >= DateTime.UtcNow;
        }

        private static DateTime GetDateTimeFromEpoch(int epochInSeconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds(epochInSeconds).UtcDateTime;
        }
    }
}
