using System;

namespace TELVOVIO.OpenCloudPrint.Common
{
    public static class DataConversion
    {
        /// <summary>
        /// Upper-case hex, two digits a byte, no separators; null gives an empty string.
        /// </summary>
        public static string ByteArrayToHexString(byte[] data)
        {
            return data == null ? string.Empty : BitConverter.ToString(data).Replace("-", "");
        }
    }
}
