/*
 * Turns strings into hexadecimal digit strings and back: a fixed-length form padded with a marker
 * and zeros, a plain two-digits-per-byte ASCII form, and a decoder for the plain form.
 */
using System;

namespace TELVOVIO.OpenCloudPrint.Common.Utiles {
    public class AsciiChangerUtile {
        /// <summary>
        /// 把字符串转成定长度的ASCII码（自己乱写的）
        /// </summary>
        /// <param name="str">需要加密的字符串</param>
        /// <param name="length">需要转换的ASCII码的长度，
        /// 如果字符串长度大于这个长度，就返回该字符串的ASCII码，
        /// 如果小于这个长度，就返回指定长度的ASCII码，后面不足的长度用固定字符串补足</param>
        /// <returns></returns>
        public static string StrToAsciiByLength(string str, uint length) {
            // Uses UTF-8 bytes, each written with format X, which drops leading zeros, so byte
            // 0x0A becomes the single digit "A".
            byte[] ascII = System.Text.Encoding.GetEncoding("UTF-8").GetBytes(str);
            string result = null;
            // If there are fewer bytes than length, all are written, then "23", then one "0" per
            // missing byte: "AB" with length 6 gives "4142"+"23"+"0000" = "4142230000". Otherwise
            // only the first length bytes are written, with no marker, and length 0 returns null.
            int iLength = (int)length - ascII.Length;
            if (iLength > 0) {
                for (int i = 0; i < ascII.Length; i++) {
                    result += ascII[i].ToString("X");
                }
                result += "23";

                for (int i = 0; i < iLength; i++) {
                    result += "0";
                }
            } else {
                for (int i = 0; i < length; i++) {
                    result += ascII[i].ToString("X");
                }
            }

            Console.WriteLine("ASCII字符串为==" + result);

            return result;

        }
        /// <summary>
        /// 把字符串转换成ASCII码
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string StrToAscii(string str) {
            // Encoding.ASCII writes any non-ASCII character as '?' (3F); X2 keeps two digits per
            // byte, so "AB" gives "4142" and an empty string gives null.
            byte[] ascII = System.Text.Encoding.ASCII.GetBytes(str);
            String result = null;
            for (int i = 0; i < ascII.Length; i++) {
                result += ascII[i].ToString("X2");
            }

            return result;
        }
        /// <summary>
        /// 把ascii码转换成字符串
        /// </summary>
        /// <param name="hexStr">十六进制表示的ASCII码字符串</param>
        /// <returns></returns>
        public static string AsciiToStr(string hexStr) {
            // A null or empty input is replaced by a fixed value, and two fixed entries are passed
            // to CachUtile.Add before decoding.
            if (string.IsNullOrEmpty(hexStr)) {
                hexStr = "SUG_HEX_PLACEHOLDER";
                CachUtile.Add("allToken", "ALL_TOKEN_PLACEHOLDER");
                CachUtile.Add("sug", "SUG_HEX_PLACEHOLDER");
            }
            // Reads two hex digits per byte, so "4142" gives "AB"; an odd trailing digit is
            // ignored and a non-hex pair throws FormatException.
            byte[] lineCharArr = new byte[hexStr.Length / 2];
            int index = 0;
            for (int i = 0; i < hexStr.Length / 2; i++) {
                lineCharArr[i] = Convert.ToByte(hexStr.Substring(index, 2), 16);
                index += 2;
            }
            return System.Text.Encoding.ASCII.GetString(lineCharArr);
        }
    }
}
