using Newtonsoft.Json.Linq;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// The log of one telegram, shipped to the print-log gateway by SmartlogService. Times are
    /// Unix milliseconds, durations milliseconds.
    /// </summary>
    public class PrintLog
    {
        public string Key { get; set; }

        public string SessionID { get; set; }

        public string UUID { get; set; }

        public long ReceiveTime { get; set; }

        public string TelegramContent { get; set; }

        public string TelegramType { get; set; }

        public string TelegramVersion { get; set; }

        public long Duration { get; set; }

        public long DurationProcessData { get; set; }

        public long DurationRender { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// The reply.
        /// </summary>
        public JObject PrintMessage { get; set; }

        public string PrintStatus { get; set; }

        public long PrintTime { get; set; }

        /// <summary>
        /// The outputs used, comma-separated.
        /// </summary>
        public string PrinterName { get; set; }

        /// <summary>
        /// The calling system.
        /// </summary>
        public string Sys { get; set; }

        public string printLocation { get; set; }

        public string operater { get; set; }

        public int TotalPrintCount { get; set; }
    }
}
