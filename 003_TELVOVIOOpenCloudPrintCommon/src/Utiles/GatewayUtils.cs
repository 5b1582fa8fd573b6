/*
 * Posts JSON bodies to a gateway over HTTP or HTTPS and returns the response body as a string.
 * Each public sender runs on a thread-pool task and builds a POST request with GetWebRequest. It
 * adds LOP-DN, X-Date, content-md5 and Authorization headers, writes the body as UTF-8, then
 * decodes the reply with GetResponseEncoding and GetResponseAsString. Authorization carries an
 * HMAC-SHA1 signature over the X-Date text and the body's MD5, so both must come from the same
 * DateTime and the same body. The log and heartbeat senders catch failures and return "", while
 * the preview and update senders let exceptions fault the task. GenerateHeader builds the same
 * headers for callers that send requests themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELVOVIO.OpenCloudPrint.Common.Utiles
{
    public class GatewayUtils
    {
        // Logging
        private static ILogFactory log4NetFactory =
            new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\log4net.config"));

        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Used for request bodies and as the fallback response charset, while ENCODING feeds
        /// StringEncode for hashing and signing. Both are UTF-8, so the bytes sent match the bytes
        /// hashed.
        /// </summary>
        public static readonly string DEFAULT_CHARSET = "UTF-8";

        private static readonly string ENCODING = "UTF-8";
        /// <summary>
        ///     日志截图分发
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static Task<string> SendPreviewImg(string baseUrl, string serviceDomain, string content)
        {
            return Task.Factory.StartNew<string>(() =>
            {
                if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(serviceDomain) || string.IsNullOrEmpty(content))
                {
                    return "{\"error_response\":\"one or more ArguementNull:baseUrl,serviceDomain,content\"}";
                }

                // The content must be a JSON object: invalid JSON, or a JSON array failing the
                // JObject cast, throws and faults the task before any request is made.
                JObject json = (JObject)JsonConvert.DeserializeObject(content);
                // The X-Date header and the date inside the signature are one clock reading.
                DateTime date = DateTime.UtcNow;
                // 10000 is the request Timeout and 180000 the ReadWriteTimeout, both in
                // milliseconds.
                HttpWebRequest httpWebRequest = GetWebRequest(baseUrl, new Dictionary<string, string>()
                {
                    {"LOP-DN", serviceDomain},
                    {"X-Date", GetServerTime(date)},
                    {"content-md5", MD5(content)},
                    {"Authorization", GenHmacAuthorization("YOUR_APP_USER", "YOUR_APP_SECRET", content,Algorithm.hmac_sha1, date)}
                }, 10000, 180000);
                using (Stream requestStream = httpWebRequest.GetRequestStream())
                {
                    // The body is encoded exactly as MD5 encodes it, so content-md5 and the
                    // signature describe the bytes actually sent.
                    byte[] datas = Encoding.GetEncoding(DEFAULT_CHARSET).GetBytes(content);
                    requestStream.Write(datas, 0, datas.Length);
                    requestStream.Close();
                }
                // GetResponse throws WebException for error status codes; with no catch here, that
                // faults the task.
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                Encoding encoding = GetResponseEncoding(httpWebResponse);
                return GetResponseAsString(httpWebResponse, encoding);
            });
        }

        /// <summary>
        /// 发送打印日志（异步）
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static Task<string> SendPrintLogAsync(string baseUrl,
      string serviceDomain, string content, int times)
        {
            return Task.Factory.StartNew<string>(() =>
            {
                try
                {
                    if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(serviceDomain) || string.IsNullOrEmpty(content))
                    {
                        return "{\"error_response\":\"one or more ArguementNull:baseUrl,serviceDomain,content\"}";
                    }
                    DateTime date = DateTime.UtcNow;
                    HttpWebRequest httpWebRequest = GetWebRequest(baseUrl, new Dictionary<string, string>()
                {
                    {"LOP-DN", serviceDomain},
                    {"X-Date", GetServerTime(date)},
                    {"content-md5", MD5(content)},
                    {"Authorization", GenHmacAuthorization("YOUR_APP_USER", "YOUR_APP_SECRET", content,Algorithm.hmac_sha1, date)}
                }, 10000, 180000);
                    using (Stream requestStream = httpWebRequest.GetRequestStream())
                    {
                        byte[] datas = Encoding.GetEncoding(DEFAULT_CHARSET).GetBytes(content);
                        requestStream.Write(datas, 0, datas.Length);
                        requestStream.Close();
                    }
                    HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                    Encoding encoding = GetResponseEncoding(httpWebResponse);
                    return GetResponseAsString(httpWebResponse, encoding);
                }catch(Exception ex)
                {
                    // Only a call with times == 0 adds the info entry; a caller retrying with
                    // times 0, 1 and 2 logs one info line and three error lines.
                    if(times==0)
                    {
                        logger.Info($"Gateway communication failed");
                    }

                    logger.Error($"SLA:" + ex.Message);
                }
                return string.Empty;
            });
        }

        /// <summary>
        ///     发送心跳（异步）
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static Task<string> SendHeartbeatAsync(string baseUrl,
            string serviceDomain, string content)
        {
            // Follows the same steps as SendPrintLogAsync: any failure is logged as an error and
            // the result is "".
            return Task.Factory.StartNew<string>(() =>
            {
                try
                {
                    if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(serviceDomain) || string.IsNullOrEmpty(content))
                    {
                        return "{\"error_response\":\"one or more ArguementNull:baseUrl,serviceDomain,content\"}";
                    }
                    DateTime date = DateTime.UtcNow;
                    HttpWebRequest httpWebRequest = GetWebRequest(baseUrl, new Dictionary<string, string>()
                {
                    {"LOP-DN", serviceDomain},
                    {"X-Date", GetServerTime(date)},
                    {"content-md5", MD5(content)},
                    {"Authorization", GenHmacAuthorization("YOUR_APP_USER", "YOUR_APP_SECRET", content,Algorithm.hmac_sha1, date)}
                }, 10000, 180000);
                    using (Stream requestStream = httpWebRequest.GetRequestStream())
                    {
                        byte[] datas = Encoding.GetEncoding(DEFAULT_CHARSET).GetBytes(content);
                        requestStream.Write(datas, 0, datas.Length);
                        requestStream.Close();
                    }
                    HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                    Encoding encoding = GetResponseEncoding(httpWebResponse);
                    return GetResponseAsString(httpWebResponse, encoding);
                }
                catch (Exception ex)
                {
                    logger.Error($"Gateway communication failed:" + ex.Message);
                }
                return String.Empty;
            });
        }

        /// <summary>
        ///     更新检查（异步）
        /// </summary>
        /// <param name="baseUrl"></param>
        /// <param name="serviceDomain"></param>
        /// <returns></returns>
        public static Task<string> CheckUpdateAsync(string baseUrl, string serviceDomain
            )
        {
            return Task.Factory.StartNew<string>(() =>
            {
                // The body is empty, but MD5("") is still sent as content-md5 and covered by the
                // signature. This method checks no arguments, so a null baseUrl throws inside
                // GetWebRequest and faults the task.
                string content = string.Empty;
                DateTime date = DateTime.UtcNow;
                HttpWebRequest httpWebRequest = GetWebRequest(baseUrl, new Dictionary<string, string>()
                {
                    {"LOP-DN", serviceDomain},
                    {"X-Date", GetServerTime(date)},
                    {"content-md5", MD5(content)},
                    {"Authorization", GenHmacAuthorization("YOUR_APP_USER", "YOUR_APP_SECRET", content,Algorithm.hmac_sha1, date)}
                }, 10000, 10000);
                using (Stream requestStream = httpWebRequest.GetRequestStream())
                {
                    byte[] datas = Encoding.GetEncoding(DEFAULT_CHARSET).GetBytes(content);
                    requestStream.Write(datas, 0, datas.Length);
                    requestStream.Close();
                }
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                Encoding encoding = GetResponseEncoding(httpWebResponse);
                return GetResponseAsString(httpWebResponse, encoding);
            });
        }

        /// <summary>
        ///     Send in the content of the message
        /// </summary>
        /// <param name="content">Send message content required</param>
        /// <param name="httpWebRequest">Call interface request</param>
        private static void SendRequest(string content, HttpWebRequest httpWebRequest)
        {
            // Writes the content as the UTF-8 request body; a null content throws before anything
            // is written.
            using (Stream requestStream = httpWebRequest.GetRequestStream())
            {
                byte[] datas = Encoding.GetEncoding(DEFAULT_CHARSET).GetBytes(content.ToString());
                requestStream.Write(datas, 0, datas.Length);
                requestStream.Close();
            }
        }

        /// <summary>
        ///     Get the response from the operation
        /// </summary>
        /// <param name="httpWebRequest">Requested connection</param>
        /// <returns>Response string</returns>
        private static string GetResponse(HttpWebRequest httpWebRequest)
        {
            // GetResponseAsString closes the response, so the returned string is all that remains
            // usable.
            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            Encoding encoding = GetResponseEncoding(httpWebResponse);
            string responseResult = GetResponseAsString(httpWebResponse, encoding);
            return responseResult;
        }

        /// <summary>
        ///     Additional System.Net.HttpWebRequest Object information：https://msdn.microsoft.com/zh-cn/library/system.net.httpwebrequest
        /// </summary>
        /// <param name="url">url absolute address</param>
        /// <param name="headers">Request header</param>
        /// <param name="connectTimeout">Connection timeout in milliseconds</param>
        /// <param name="readTimeout">Response request about timeout in milliseconds</param>
        /// <returns>HttpWebRequest</returns>
        private static HttpWebRequest GetWebRequest(string url, IDictionary<string, string> headers,
            int connectTimeout, int readTimeout)
        {
            HttpWebRequest httpWebRequest = null;
            // The scheme check ignores case. The callback is assigned to ServicePointManager, so
            // it applies to every later HTTPS request in the AppDomain, not only this one.
            if (url.StartsWith(@"https", StringComparison.OrdinalIgnoreCase))
            {
                ServicePointManager.ServerCertificateValidationCallback =
                    new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
                httpWebRequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(url));
            }
            else
            {
                httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            }
            // Expect100Continue = false sends the body without waiting for a 100-Continue reply,
            // and KeepAlive = false closes the connection after each request.
            httpWebRequest.ServicePoint.Expect100Continue = false;
            httpWebRequest.Method = @"POST";
            httpWebRequest.KeepAlive = false;
            SetHeaders(httpWebRequest, headers);
            // Content-Type is a restricted header that Headers.Add rejects, so it must be set
            // through this property.
            httpWebRequest.ContentType = @"application/json";
            // Timeout limits GetRequestStream and GetResponse, while ReadWriteTimeout limits each
            // read or write on the streams; both are in milliseconds.
            httpWebRequest.Timeout = connectTimeout;
            httpWebRequest.ReadWriteTimeout = readTimeout;
            return httpWebRequest;
        }

        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain,
            System.Net.Security.SslPolicyErrors errors)
        {
            // Accepts a certificate only when default validation reported no policy errors.
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        private static void SetHeaders(HttpWebRequest httpWebRequest, IDictionary<string, string> headers)
        {
            // A null or empty dictionary adds nothing. Entries with an empty key or value are
            // skipped silently, so an empty serviceDomain sends no LOP-DN header.
            if (null == headers || headers.Count <= 0)
            {
                return;
            }
            foreach (KeyValuePair<string, string> item in headers)
            {
                if (string.IsNullOrEmpty(item.Key) || string.IsNullOrEmpty(item.Value))
                {
                    continue;
                }
                httpWebRequest.Headers.Add(item.Key, item.Value);
            }
        }

        /// <summary>
        ///     构建头参数
        /// </summary>
        /// <param name="user"></param>
        /// <param name="content">请求的内容，服务于md5计算</param>
        /// <param name="pass"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GenerateHeader(string lopDn, DateTime bizTime, string user, string pass, string content=null)
        {
            // X-Date and the signature both come from bizTime, so the signed date text matches the
            // header exactly.
            var headers = new Dictionary<string, string>
            {
                {"LOP-DN", lopDn},
                {"X-Date", GetServerTime(bizTime)},
                {"Authorization", GenHmacAuthorization(user, pass, content ?? string.Empty, Algorithm.hmac_sha1, bizTime)}
            };
            // Without content, no content-md5 header is sent, though the signature still covers
            // the MD5 of the empty content.
            if (!string.IsNullOrEmpty(content))
            {
                headers.Add("content-md5", MD5(content));
            }
            return headers;
        }

        /// <summary>
        ///     获取当前系统时间的 GMT 格式文本
        /// </summary>
        /// <returns>xxx, xx xxx xxxx xx:xx:xx xxx</returns>
        private static string GetServerTime(DateTime? bizDate = null)
        {
            // Null means the current UTC time. ToUniversalTime treats a Local or Unspecified value
            // as local time and shifts it, so DateTime.Now at UTC+8 becomes eight hours earlier;
            // "R" then formats it in RFC1123 form ending in "GMT".
            if (bizDate == null)
                bizDate = DateTime.UtcNow;
            DateTime time = bizDate.Value;
            time = time.ToUniversalTime();
            return time.ToString("R");
        }

        /// <summary>
        ///     要求：字符串小写，编码采用UTF-8
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static string MD5(string content)
        {
            // The 16 hash bytes become 32 lowercase hex characters through "x2"; for example, byte
            // 0x0A becomes "0a".
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] stringbytes = StringEncode(content);
                byte[] hashbytes = md5.ComputeHash(stringbytes);
                var sb = new StringBuilder();
                for (var i = 0; i < hashbytes.Length; i++)
                {
                    sb.Append(hashbytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        ///     字符串转换辅助类，编码采用ENCODING
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static byte[] StringEncode(string str)
        {
            return Encoding.GetEncoding(ENCODING).GetBytes(str);
        }

        private static string GenHmacAuthorization(string user, string secret, string content, Algorithm algorithm = Algorithm.hmac_sha1,
            DateTime? date = null)
        {
            // The signed text is exactly two lines, "X-Date: <time>\ncontent-md5: <md5>", joined
            // by LF with no trailing newline. GetAuthorization declares the same two headers in
            // the same order.
            string gmTime = GetServerTime(date);
            string md5=MD5(content);
            string toSign = @"X-Date: " + gmTime + "\n" +
                            "content-md5: " + md5;
            string signature = string.Empty;
            // An algorithm outside these cases leaves the signature empty, and GetAuthorization
            // then throws NotSupportedException for it.
            switch (algorithm)
            {
                case Algorithm.hmac_sha1:
                    signature = SignHMAC_SHA1(secret, toSign);
                    break;
                case Algorithm.md5_salt:
                    signature = SignSalt(secret, toSign);
                    break;
            }
            string authoriztion = GetAuthorization(user, signature, algorithm);
            return authoriztion;
        }

        private static string SignHMAC_SHA1(string secretkeyStr, string data)
        {
            // HMAC-SHA1 yields 20 bytes, which Base64 turns into a 28-character signature.
            byte[] signatureData = SignBytes(StringEncode(secretkeyStr), StringEncode(data));
            string signature = Convert.ToBase64String(signatureData);
            return signature;
        }

        private static string SignSalt(string secret, string txt)
        {
            // The secret is placed on both sides of the text before hashing, giving a 32-character
            // hex signature.
            string sign = MD5(secret + txt + secret);
            return sign.ToLower();
        }

        /// <summary>
        ///     Hash-based Message Authentication Code (HMAC)  密钥 字节编码
        /// </summary>
        /// <param name="key"></param>
        /// <param name="src"></param>
        /// <returns></returns>
        public static byte[] SignBytes(byte[] key, byte[] src)
        {
            using (var mac = new System.Security.Cryptography.HMACSHA1(key))
            {
                return mac.ComputeHash(src);
            }
        }

        /// <summary>
        ///     认证信息
        /// </summary>
        /// <param name="user"></param>
        /// <param name="signature"></param>
        /// <returns></returns>
        private static string GetAuthorization(string user, string signature, Algorithm algorithm = Algorithm.hmac_sha1)
        {
            string algorithmStr = "";
            switch (algorithm)
            {
                case Algorithm.hmac_sha1:
                    algorithmStr = "hmac-sha1";
                    break;
                case Algorithm.md5_salt:
                    algorithmStr = "md5-salt";
                    break;
                default:
                    throw new NotSupportedException();
            }
            // With user "u" and signature "s" this yields: hmac username="u",
            // algorithm="hmac-sha1", headers="X-Date content-md5",signature="s" — with no space
            // after the last comma.
            string auth = "hmac username=\"" + user + "\", algorithm=\"" + algorithmStr + "\", headers=\"X-Date content-md5\"" +
                          ",signature=\"" + signature + "\"";
            return auth;
        }

        private static Encoding GetResponseEncoding(HttpWebResponse httpWebResponse)
        {
            // CharacterSet comes from the response's Content-Type; if it is empty, UTF-8 is used,
            // and an unknown name makes GetEncoding throw ArgumentException.
            string charSet = httpWebResponse.CharacterSet;
            if (string.IsNullOrEmpty(charSet))
            {
                charSet = DEFAULT_CHARSET;
            }
            return Encoding.GetEncoding(charSet);
        }

        /// <summary>
        ///     Obtaining a response channel
        /// </summary>
        /// <param name="httpWebResponse">Response of the request conditions</param>
        /// <param name="encoding">Letter request encoding</param>
        /// <returns></returns>
        private static string GetResponseAsString(HttpWebResponse httpWebResponse, Encoding encoding)
        {
            Stream stream = null;
            StreamReader reader = null;
            try
            {
                // The finally block closes the reader, the stream and the response even when
                // reading fails, so the response cannot be used after this returns.
                stream = httpWebResponse.GetResponseStream();
                reader = new StreamReader(stream, encoding);
                return reader.ReadToEnd();
            }
            finally
            {
                reader?.Close();
                stream?.Close();
                httpWebResponse?.Close();
            }
        }
    }
}
