/*
 * Converts between DateTime values and Unix-epoch millisecond timestamps in both directions.
 */
using System;

namespace TELVOVIO.OpenCloudPrint.Common.Utilities {
    public class DateTimeUtil {
        /// <summary>
        /// 时间转毫秒级时间戳
        /// </summary>
        /// <param name="dt">DateTime类型的时间</param>
        /// <returns>long类型的毫秒级时间戳</returns>
        public static long ConvertDateTimeToLong(DateTime dt) {
            DateTime dateStart = new System.DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // ToUniversalTime treats an Unspecified kind as local time before the epoch is
            // subtracted.
            TimeSpan toNow = dt.ToUniversalTime().Subtract(dateStart);
            long timeStamp = toNow.Ticks;
            // Ticks are 100 ns, so cutting the last four decimal digits divides by 10,000: 1.5 s
            // after the epoch is 15,000,000 ticks, giving 1500. Under 1 ms from the epoch leaves
            // at most four digits, and long.Parse throws on the empty string.
            timeStamp = long.Parse(timeStamp.ToString().Substring(0, timeStamp.ToString().Length - 4));
            return timeStamp;
        }
        /// <summary>
        /// 毫秒级时间戳转时间类型
        /// </summary>
        /// <param name="d">long类型时间戳</param>
        /// <returns>对应的本地时间</returns>
        public static DateTime ConvertLongToDateTime(long d) {
            System.DateTime time = new System.DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Appending four zeros multiplies by 10,000: 1500 ms becomes 15,000,000 ticks, 1.5 s
            // after the epoch, returned as local time.
            long lTime = long.Parse(d + "0000");
            System.TimeSpan toNow = new TimeSpan(lTime);
            return time.Add(toNow).ToLocalTime();
        }
    }
}
