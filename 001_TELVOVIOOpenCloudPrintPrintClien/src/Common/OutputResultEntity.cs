using Newtonsoft.Json.Linq;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// What came of one output of a print task.
    /// </summary>
    public class OutputResultEntity
    {
        public int outputType { get; set; }

        public string printer { get; set; }

        /// <summary>
        /// The documents that failed, with their messages.
        /// </summary>
        public JArray info { get; set; }

        /// <summary>
        /// 1 done, -1 failed.
        /// </summary>
        public int code { get; set; }

        public string message { get; set; }

        /// <summary>
        /// The image as Base64.
        /// </summary>
        public string fileData { get; set; }

        public string fileType { get; set; }
    }
}
