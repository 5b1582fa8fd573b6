using TELVOVIO.OpenCloudPrint.PrintClient.Print.handlers;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Processd
{
    /// <summary>
    /// Merges a document's print data into its template, through PrintDataHandler.
    /// </summary>
    public class ProcessData
    {
        /// <summary>
        /// The template JSON with its items filled with the print data, and the custom template's
        /// items filled with the custom data added.
        /// </summary>
        public string MergeOrderAndTemplateData(string template, string printData, string customTemplate, string customData)
        {
            return new PrintDataHandler().CombineTemplateContentAndPrintData(template, printData, customTemplate, customData);
        }
    }
}
