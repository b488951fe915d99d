/*
 * Provides a UTC "now" that cannot move backwards across runs by keeping a high-water mark in the
 * license state.
 */
using System;
using System.Globalization;
using Localization;

namespace Licensing
{
    internal static class TrustedClock
    {
        public static bool TryParseUtc(string value, out DateTime utcDate)
        {
            utcDate = default(DateTime);
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            DateTime parsed;
            if (!DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out parsed))
            {
                return false;
            }

            // A value with no offset or Z is read as local time by ToUniversalTime.
            utcDate = parsed.ToUniversalTime();
            return true;
        }

        public static DateTime ReadTrustedUtcNow(LicenseState state)
        {
            DateTime utcNow = DateTime.UtcNow;
            DateTime highWater;
            if (state != null
                && TryParseUtc(state.LastSeenUtc, out highWater)
                && highWater > utcNow)
            {
                // If the system clock is behind the last recorded time, the recorded time wins:
                // with a last-seen time of 10:00 UTC and a system time of 09:00, this returns
                // 10:00.
                utcNow = highWater;
            }

            if (state != null)
            {
                // The result is written back and saved on every call, so the mark only moves
                // forward.
                state.LastSeenUtc = utcNow.ToString(Messages.RoundtripUtcFormat());
                LicenseStateStore.Save(state);
            }

            return utcNow;
        }
    }
}
