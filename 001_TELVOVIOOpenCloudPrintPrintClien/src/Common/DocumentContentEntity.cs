using Newtonsoft.Json.Linq;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// One document to render: the template's items filled with the document's data.
    /// </summary>
    public class DocumentContentEntity
    {
        public string documentId { get; set; }

        public JArray documentItems { get; set; }
    }
}
