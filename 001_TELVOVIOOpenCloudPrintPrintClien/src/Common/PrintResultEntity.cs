using Newtonsoft.Json.Linq;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// The reply to a version-3 telegram.
    /// </summary>
    public class PrintResultEntity
    {
        public string cmd { get; set; }

        public string requestId { get; set; }

        /// <summary>
        /// "1000" all done, "1001" partly failed, "1002" all failed, or the error code.
        /// </summary>
        public string code { get; set; }

        public string message { get; set; }

        public JObject detail { get; set; }
    }
}
