/*
 * Produces signing headers for a request body from a uuid, a version and the SHA-256 fingerprint
 * of a file. The constructor hashes the file once and splits the 32-byte hash into a 16-byte AES
 * key and a 16-byte IV. Each Calculate call draws a fresh 32-byte random salt and uses it as the
 * HMAC-SHA256 key to sign the joined factors. The salt is returned only as AES-CBC ciphertext
 * under the fingerprint-derived key, and its bit parity decides the order of the factors.
 */
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace TELVOVIO.OpenCloudPrint.Common
{
    public class AppSignCalculator
    {
        private static readonly RandomNumberGenerator randomNumberGenerator = RandomNumberGenerator.Create();

        private readonly string _uuid;
        private readonly string _version;
        private readonly byte[] _fingerprint;
        private readonly string _fingerprintString;

        private readonly byte[] _aesKey;
        private readonly byte[] _aesIv;
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), "");

        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public AppSignCalculator(string uuid, string version, string path)
        {
            _uuid = uuid;
            _version = version;
            _fingerprint = CalculateFingerprint(path);
            // 64 uppercase hex digits; this is the form that enters the signed message.
            _fingerprintString = BitConverter.ToString(_fingerprint).Replace("-", "");

            // SHA-256 gives 32 bytes, so the key and IV are 16 bytes each, which makes this
            // AES-128.
            _aesKey = new byte[_fingerprint.Length / 2];
            _aesIv = new byte[_fingerprint.Length - _aesKey.Length];

            Array.Copy(_fingerprint, 0, _aesKey, 0, _aesKey.Length);
            Array.Copy(_fingerprint, _aesKey.Length, _aesIv, 0, _aesIv.Length);
        }

        public IDictionary<string, string> Calculate(string body)
        {
            // Unix time in milliseconds, sent as text and also included in the signed message.
            var timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString();
            var salt = GenerateSalt();

            var messageToBeSigned = ConcatFactors(salt, _uuid, _version, _fingerprintString, timestamp, body);
            var sign = CalculateSign(salt, Encoding.UTF8.GetBytes(messageToBeSigned));
            var cipher = EncryptCipher(salt, _aesKey, _aesIv);

            return new Dictionary<string, string>
            {
                { "uuid", _uuid },
                { "version", _version },
                { "timestamp", timestamp },
                { "sign", sign },
                { "cipher", cipher }
            };
        }

        /// <summary>
        /// Parity 0 puts the uuid first; parity 1 reverses the order of all five factors.
        /// </summary>
        private static string ConcatFactors(byte[] salt, string uuid, string version, string fingerprint, string timestamp, string body)
        {
            var s = CompressSalt(salt);
            if (s == 0) return uuid + version + fingerprint + timestamp + body;
            return body + timestamp + fingerprint + version + uuid;
        }

        private static byte[] CalculateFingerprint(String path)
        {
            byte[] data = File.ReadAllBytes(path);
            SHA256Managed sha256 = new SHA256Managed();
            sha256.ComputeHash(data);
            return sha256.Hash;
        }

        private static byte[] GenerateSalt()
        {
            var data = new byte[32];
            randomNumberGenerator.GetBytes(data);
            return data;
        }

        /// <summary>
        /// Returns the parity of all 256 salt bits: the bytes are XORed together, then seven shift
        /// steps fold the byte's bits into bit 0. Example: if the bytes XOR to 0x03, the first step
        /// gives 1 ^ 1 = 0, the remaining steps keep 0, and the result is 0.
        /// </summary>
        private static int CompressSalt(byte[] bytes)
        {
            var result = 0;
            foreach (var b in bytes)
                result ^= b;

            for (var i = 1; i < 8; i++)
                result = (result & 1) ^ (result >> 1);

            return result & 1;
        }

        private static string CalculateSign(byte[] secret, byte[] data)
        {
            using (var hmacSha256 = new HMACSHA256(secret))
            {
                var hash = hmacSha256.ComputeHash(data);
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Padding is off because the 32-byte salt fills exactly two AES blocks, so the ciphertext
        /// is also 32 bytes.
        /// </summary>
        private static string EncryptCipher(byte[] salt, byte[] aesKey, byte[] aesIv)
        {
            var aesProvider = new AesCryptoServiceProvider();
            aesProvider.Key = aesKey;
            aesProvider.IV = aesIv;
            aesProvider.Mode = CipherMode.CBC;
            aesProvider.Padding = PaddingMode.None;

            var encryptor = aesProvider.CreateEncryptor();
            var cipherText = new MemoryStream();

            // Disposing the CryptoStream flushes the final block into cipherText before it is read
            // below.
            using (var cipherStream = new CryptoStream(cipherText, encryptor, CryptoStreamMode.Write))
                cipherStream.Write(salt, 0, salt.Length);

            return Convert.ToBase64String(cipherText.ToArray());

        }
    }
}
