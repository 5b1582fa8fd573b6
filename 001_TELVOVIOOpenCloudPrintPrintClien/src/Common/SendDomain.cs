using Newtonsoft.Json.Linq;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// The reply to a V1/V2 telegram, sent as JSON with these field names.
    /// </summary>
    public class SendDomain
    {
        public SendDomain()
        {
        }

        /// <summary>
        /// Note the order: success second, content sixth.
        /// </summary>
        public SendDomain(string code, string success, string message, string key, string status, string content, JObject detailinfo, string taskID)
        {
            this.code = code;
            this.success = success;
            this.message = message;
            this.key = key;
            this.status = status;
            this.content = content;
            this.detailinfo = detailinfo;
            this.taskID = taskID;
        }

        /// <summary>
        /// The command's code: "6" printers, "8" preview, "9" multi-page preview, "10004" default
        /// printer, "10005" version, "2" print and the rest.
        /// </summary>
        public string code { get; set; }

        /// <summary>
        /// "true" or "false".
        /// </summary>
        public string success { get; set; }

        public string message { get; set; }

        public string key { get; set; }

        /// <summary>
        /// The V2 status ("200" done; on failure the status ErrorMessageProcess gives).
        /// </summary>
        public string status { get; set; }

        /// <summary>
        /// The answer: a value asked for, or the preview images.
        /// </summary>
        public string content { get; set; }

        /// <summary>
        /// The details: total ("requested-done"), errors, info, and the preview images as imgdata.
        /// </summary>
        public JObject detailinfo { get; set; }

        public string taskID { get; set; }
    }
}
