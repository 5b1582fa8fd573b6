/*
 * Converts between text and Base64, using UTF-8 for the text side.
 */
using System;
using System.Text;

namespace TELVOVIO.OpenCloudPrint.Common.Utiles {
    public class Base64Utile {
        public static string base64enorde(string s, bool encode) //true 编码
        {
            // true turns text into Base64, e.g. "hi" into "aGk="; false decodes Base64 back to
            // text and throws FormatException on malformed input.
            if (encode) {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s);

                return Convert.ToBase64String(bytes);
            } else {
                byte[] bytes = Convert.FromBase64String(s);

                return System.Text.Encoding.UTF8.GetString(bytes);
            }
        }

        public static byte[] Base64Decode(String str) {
            return Convert.FromBase64String(str);
        }
    }
}
