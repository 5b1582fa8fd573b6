namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// Where a task's documents go.
    /// </summary>
    public class OutputConfigDTO
    {
        /// <summary>
        /// "0" a printer, "2" an image, "4" a preview; anything else a file.
        /// </summary>
        public string outputType { get; set; }

        public string printerName { get; set; }

        /// <summary>
        /// The scale of the image, 1 to 5.
        /// </summary>
        public string fileRatio { get; set; }

        public string filePath { get; set; }
    }
}
