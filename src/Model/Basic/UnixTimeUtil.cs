using System;

namespace Brimerel.ICSCommon.Model.Basic
{
    public static class UnixTimeUtil
    {
        /// <summary>
        /// The current time as epoch milliseconds.
        /// </summary>
        public static long UnixTimeNow()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
