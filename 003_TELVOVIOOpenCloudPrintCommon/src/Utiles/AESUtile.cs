/*
 * Encrypts UTF-8 text to Base64 and decrypts it back using AES (Rijndael with its default 128-bit
 * block) in ECB mode with PKCS7 padding.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TELVOVIO.OpenCloudPrint.Common.Utiles {
    public class AESUtile {

        /// <summary>  
        /// AES加密  
        /// </summary>  
        /// <param name="encryptStr">需要加密的字符串</param>  
        /// <param name="key">密钥，必须为16个字符</param>  
        /// <returns></returns>  
        public static string Encrypt(string encryptStr, string key) {

            // The key is the UTF-8 bytes of the string, so its byte count must be 16, 24 or 32,
            // and any other length throws when assigned to Key; one Chinese character counts as
            // three bytes.
            byte[] keyArray = Encoding.UTF8.GetBytes(key);
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(encryptStr);


            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = keyArray;
            // ECB uses no IV, so the same text and key always give the same ciphertext, and
            // decryption needs only the key.
            rDel.Mode = CipherMode.ECB;
            rDel.Padding = PaddingMode.PKCS7;


            ICryptoTransform cTransform = rDel.CreateEncryptor();
            // PKCS7 always pads: 3 bytes of text become one 16-byte block (24 Base64 characters),
            // and exactly 16 bytes become 32.
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);

        }

        /// <summary>  
        /// AES解密  
        /// </summary>  
        /// <param name="decryptStr">经过AES加密的字符串</param>  
        /// <param name="key">密钥，必须为16个字符</param>  
        /// <returns></returns>  
        public static string Decrypt(string decryptStr, string key) {

            byte[] keyArray = Encoding.UTF8.GetBytes(key);
            // Input must be valid Base64, otherwise FormatException, and must have been made with
            // the same key, mode and padding.
            byte[] toDecryptArray = Convert.FromBase64String(decryptStr);


            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = keyArray;
            rDel.Mode = CipherMode.ECB;
            rDel.Padding = PaddingMode.PKCS7;


            ICryptoTransform cTransform = rDel.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);


            return Encoding.UTF8.GetString(resultArray);
        }
        /// <summary>  
        /// AES解密  
        /// </summary>  
        /// <param name="decryptStr">经过AES加密的字符串</param>  
        /// <param name="secret">密钥</param>  
        /// <returns></returns>  
        public static string Decrypt(string decryptStr, byte[] secret) {
            // Takes raw key bytes, so it decrypts Encrypt's output when secret equals the UTF-8
            // bytes of Encrypt's string key.
            byte[] toDecryptArray = Convert.FromBase64String(decryptStr);

            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = secret;
            rDel.Mode = CipherMode.ECB;
            rDel.Padding = PaddingMode.PKCS7;


            ICryptoTransform cTransform = rDel.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);


            return Encoding.UTF8.GetString(resultArray);
        }
    }
}
