using System;

namespace TELVOVIO.OpenCloudPrint.Common.Utilities
{
    /// <summary>
    /// DateTimeUtil's conversion as an extension method.
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Milliseconds since 1970-01-01 UTC, as DateTimeUtil.ConvertDateTimeToLong.
        /// </summary>
        public static long ConvertDateTimeToLong(this DateTime dt)
        {
            return DateTimeUtil.ConvertDateTimeToLong(dt);
        }
    }
}
