using System;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    public static class TextDataProcessUtil
    {
        /// <summary>
        /// The local time of a Unix time in seconds.
        /// </summary>
        public static DateTime GetDateTime(int unixSeconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;
        }
    }
}
