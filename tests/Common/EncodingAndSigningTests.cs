/*
 * Pins the crypto and encoding helpers to known outputs. It covers AES round trips, Base64 and hex
 * conversions, and the gateway's MD5 and HMAC-SHA1 header signing. It also rebuilds the app
 * signature from scratch, which shows how the salt, key and message order are derived.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TELVOVIO.OpenCloudPrint.Common;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using Xunit;

namespace TELVOVIO.OpenCloudPrint.Tests.Common
{
    public class EncodingAndSigningTests
    {
        [Fact]
        public void AesRoundTripsWithStringAndByteKeys()
        {
            // The same 16-character key works as a string or as its UTF-8 bytes. A different key
            // of equal length must throw rather than return text.
            var cipher = AESUtile.Encrypt("{\"name\":\"张三\"}", "0123456789abcdef");
            Assert.Equal("{\"name\":\"张三\"}", AESUtile.Decrypt(cipher, "0123456789abcdef"));
            Assert.Equal("{\"name\":\"张三\"}", AESUtile.Decrypt(cipher, Encoding.UTF8.GetBytes("0123456789abcdef")));
            Assert.ThrowsAny<CryptographicException>(() => AESUtile.Decrypt(cipher, "fedcba9876543210"));
        }

        [Fact]
        public void Base64AsciiAndHexConversions()
        {
            Assert.Equal("5Lit5paH", Base64Utile.base64enorde("中文", true));
            Assert.Equal("中文", Base64Utile.base64enorde("5Lit5paH", false));
            // Each character becomes two uppercase hex digits, control characters included: tab is
            // 09 and newline is 0A.
            Assert.Equal("6109620A63", AsciiChangerUtile.StrToAscii("a\tb\nc"));
            Assert.Equal("a\tb\nc", AsciiChangerUtile.AsciiToStr("6109620A63"));
            // The output is fixed at the given byte count. Short input is padded as the expected
            // string shows, and long input is cut, so ABCD at 3 gives 414243.
            Assert.Equal("41422300", AsciiChangerUtile.StrToAsciiByLength("AB", 4));
            Assert.Equal("414243", AsciiChangerUtile.StrToAsciiByLength("ABCD", 3));
            Assert.Equal("AB", AsciiChangerUtile.AsciiToStr("4142"));
            Assert.Equal("0AFF10", DataConversion.ByteArrayToHexString(new byte[] { 0x0A, 0xFF, 0x10 }));
        }

        [Fact]
        public void GatewayHelpersSignKnownInputs()
        {
            // This is the standard MD5 test vector, returned as lowercase hex.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", GatewayUtils.MD5("abc"));
            // This is a known HMAC-SHA1 pair. ToLower is needed because ByteArrayToHexString
            // writes uppercase, as the 0AFF10 case above shows.
            Assert.Equal("de7c9b85b8b78aa6bc8a7a36f70a90701c9db4d9", DataConversion.ByteArrayToHexString(
                GatewayUtils.SignBytes(Encoding.UTF8.GetBytes("key"), Encoding.UTF8.GetBytes("The quick brown fox jumps over the lazy dog"))).ToLower());

            var bizTime = new DateTime(2024, 5, 1, 8, 30, 0, DateTimeKind.Utc);
            var headers = GatewayUtils.GenerateHeader("print.example", bizTime, "user", "secret", "{\"a\":1}");
            // X-Date is the RFC 1123 form of the UTC time passed in.
            Assert.Equal("Wed, 01 May 2024 08:30:00 GMT", headers["X-Date"]);
            Assert.Equal(GatewayUtils.MD5("{\"a\":1}"), headers["content-md5"]);
            // Rebuilds the expected signature: HMAC-SHA1 keyed with the secret over the X-Date and
            // content-md5 header lines joined by a newline, then Base64 encoded.
            Func<string, string> signature = md5 => Convert.ToBase64String(GatewayUtils.SignBytes(Encoding.UTF8.GetBytes("secret"), Encoding.UTF8.GetBytes("X-Date: Wed, 01 May 2024 08:30:00 GMT\ncontent-md5: " + md5)));
            Assert.Equal("hmac username=\"user\", algorithm=\"hmac-sha1\", headers=\"X-Date content-md5\",signature=\"" + signature(GatewayUtils.MD5("{\"a\":1}")) + "\"", headers["Authorization"]);
            var withoutContent = GatewayUtils.GenerateHeader("print.example", bizTime, "user", "secret");
            // Without a body the content-md5 header is left out, yet the signature still covers
            // the MD5 of an empty string.
            Assert.False(withoutContent.ContainsKey("content-md5"));
            Assert.EndsWith(",signature=\"" + signature(GatewayUtils.MD5("")) + "\"", withoutContent["Authorization"]);
        }

        [Fact]
        public void AppSignCalculatorSignsWithTheSaltItEncrypts()
        {
            // The calculator hashes the file it is given. Its SHA-256 supplies the AES key (first
            // 16 bytes) and IV (last 16 bytes), and as uppercase hex without dashes it becomes the
            // fingerprint in the message.
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "program bytes");
            var hash = SHA256.Create().ComputeHash(File.ReadAllBytes(file));
            var fingerprint = BitConverter.ToString(hash).Replace("-", "");

            var result = new AppSignCalculator("uuid-1", "3.0.1", file).Calculate("{\"body\":true}");

            var aes = Aes.Create();
            aes.Key = hash.Take(16).ToArray();
            aes.IV = hash.Skip(16).ToArray();
            // No padding, because the salt is exactly 32 bytes, two AES blocks, as asserted below.
            aes.Padding = PaddingMode.None;
            var cipher = Convert.FromBase64String(result["cipher"]);
            var salt = aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length);
            Assert.Equal(32, salt.Length);
            // XOR all salt bytes, then fold seven times so bit 0 holds the parity of that byte.
            // Even parity orders the message uuid, version, fingerprint, timestamp, body; odd
            // parity reverses it.
            var parity = salt.Aggregate(0, (a, b) => a ^ b);
            for (var i = 1; i < 8; i++) parity = (parity & 1) ^ (parity >> 1);
            var message = (parity & 1) == 0
                ? "uuid-1" + "3.0.1" + fingerprint + result["timestamp"] + "{\"body\":true}"
                : "{\"body\":true}" + result["timestamp"] + fingerprint + "3.0.1" + "uuid-1";
            // The sign is a Base64 HMAC-SHA256 of that message keyed with the decrypted salt.
            // Matching it confirms the salt, fingerprint and order together.
            Assert.Equal(Convert.ToBase64String(new HMACSHA256(salt).ComputeHash(Encoding.UTF8.GetBytes(message))), result["sign"]);
            Assert.Equal("uuid-1", result["uuid"]);
        }
    }
}
