using Newtonsoft.Json.Linq;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// The documents of one print task and their page, handed to the renderers.
    /// </summary>
    public class DocumentSummaryEntiy
    {
        /// <summary>
        /// Each a DocumentContentEntity as JSON text.
        /// </summary>
        public JArray printDocuments { get; set; }

        /// <summary>
        /// In print units (hundredths of an inch).
        /// </summary>
        public float pageWidth { get; set; }

        public float pageHeight { get; set; }

        /// <summary>
        /// "1": tables that run past the page go on over further pages; "0": one page a document.
        /// </summary>
        public string pageFilter { get; set; }

        public bool landscape { get; set; }
    }
}
