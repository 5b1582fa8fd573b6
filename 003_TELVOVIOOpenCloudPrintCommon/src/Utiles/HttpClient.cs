using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace TELVOVIO.OpenCloudPrint.Common.Utiles
{
    /// <summary>
    /// Plain HTTP calls to the outside servers the client uses: templates, files to print, images
    /// and job call-backs. Errors are thrown to the caller.
    /// </summary>
    public static class HttpClient
    {
        /// <summary>
        /// GET: the response body as UTF-8 text.
        /// </summary>
        public static string GetInfoForUrl(string url)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                return client.DownloadString(url);
            }
        }

        public static byte[] HttpDownloadFile(string url)
        {
            using (var client = new WebClient())
            {
                return client.DownloadData(url);
            }
        }

        public static void DownloadFile(string url, string localPath)
        {
            using (var client = new WebClient())
            {
                client.DownloadFile(url, localPath);
            }
        }

        /// <summary>
        /// POSTs a job's key, status and message as JSON to the call-back URL, with the cookies of
        /// the web page that sent the job; returns the response body.
        /// </summary>
        public static string pushData(string url, string key, string cookies, string status, string message)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.Cookie] = cookies;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(url, JsonConvert.SerializeObject(new { key, status, message }));
            }
        }
    }
}
