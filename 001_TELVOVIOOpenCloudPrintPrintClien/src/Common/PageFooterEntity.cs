using Newtonsoft.Json.Linq;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// A template's "pageFooter" item: its box and the elements drawn in it on every page.
    /// </summary>
    public class PageFooterEntity
    {
        public string top { get; set; }

        public string height { get; set; }

        public JArray children { get; set; } = new JArray();
    }
}
