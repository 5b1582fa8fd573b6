using Newtonsoft.Json.Linq;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print
{
    /// <summary>
    /// RF print (print type "1001"): a page sent from a hand-held terminal.
    /// </summary>
    static class RfPrint
    {
        /// <summary>
        /// Prints the page as a job of its own on its printerName, the default printer without one.
        /// </summary>
        public static void doPrintRF(JObject page)
        {
            new MultiPrintServiceNew().StartPrint(page["key"]?.ToString() ?? "", new JArray(page));
        }
    }
}
