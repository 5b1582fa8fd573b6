namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// One document of a task: print data for a template by code, or a file to print.
    /// </summary>
    public class PrintDocumentsDTO
    {
        public string documentId { get; set; }

        /// <summary>
        /// JSON text, or its cipher text when dataType is "encrypt".
        /// </summary>
        public string printData { get; set; }

        /// <summary>
        /// JSON text whose top-level keys replace those of the print data.
        /// </summary>
        public string additionalData { get; set; }

        /// <summary>
        /// JSON text merged into the custom template.
        /// </summary>
        public string customizedPrintData { get; set; }

        public string dataType { get; set; }

        public string templateCode { get; set; }

        public string templateVersion { get; set; }

        /// <summary>
        /// File print: "pdf".
        /// </summary>
        public string fileType { get; set; }

        /// <summary>
        /// File print: where fileSrcData comes from, "base64", "url" or "path".
        /// </summary>
        public string fileSrcMode { get; set; }

        public string fileSrcData { get; set; }
    }
}
