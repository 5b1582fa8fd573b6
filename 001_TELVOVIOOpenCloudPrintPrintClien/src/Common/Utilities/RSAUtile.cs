using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common.Utilities
{
    /// <summary>
    /// RSA encryption under a public key, for text of any length: the UTF-8 bytes in blocks that
    /// fit the key (PKCS#1 v1.5), the cipher blocks one after the other, as Base64.
    /// </summary>
    public class RSAUtile
    {
        private readonly string publicKey;

        /// <summary>
        /// The public key as RSA key XML; "" for the one of the RSAPublicKey setting.
        /// </summary>
        public RSAUtile(string key)
        {
            publicKey = string.IsNullOrEmpty(key) ? ConfigurationManager.AppSettings["RSAPublicKey"] : key;
        }

        public string Encrypt(string plain)
        {
            using (var rsa = new RSACryptoServiceProvider())
            using (var cipher = new MemoryStream())
            {
                rsa.FromXmlString(publicKey);
                var data = Encoding.UTF8.GetBytes(plain);
                var size = rsa.KeySize / 8 - 11;
                for (var offset = 0; offset < data.Length; offset += size)
                {
                    var block = new byte[Math.Min(size, data.Length - offset)];
                    Array.Copy(data, offset, block, 0, block.Length);
                    var encrypted = rsa.Encrypt(block, false);
                    cipher.Write(encrypted, 0, encrypted.Length);
                }
                return Convert.ToBase64String(cipher.ToArray());
            }
        }
    }
}
