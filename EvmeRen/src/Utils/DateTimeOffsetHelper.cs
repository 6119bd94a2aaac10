/*
 * Converts Unix times in seconds to UTC DateTimeOffset values by adding them to a fixed 1970
 * epoch.
 */
using System;

namespace EvmeRen.Utils
{
    public class DateTimeOffsetHelper
    {
        public static DateTimeOffset UNIX_EPOCH = new DateTimeOffset(1970, 1, 1, 0, 0, 0, 0, TimeSpan.Zero);

        public static DateTimeOffset FromUnixTimeSeconds(long unixTime)
        {
            return UNIX_EPOCH.AddSeconds(unixTime);
        }
    }
}
