/*
 * Reply shape for the fast-print endpoint: every field is text, including Success and Code, plus
 * an optional JSON detail object.
 */
using Newtonsoft.Json.Linq;

namespace TELVOVIO.OpenCloudPrint.PrintClient
{
    public class PrintResponse
    {
        public string Key { get; set; }
        public string Code { get; set; }
        public string Success { get; set; }
        public string Message { get; set; }
        public string Status { get; set; }
        public string Content { get; set; }
        public JObject DetailInfo { get; set; }
    }
}
