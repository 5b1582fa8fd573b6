using System.Collections.Generic;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// The "task" of a version-3 print, preview or file print telegram.
    /// </summary>
    public class PrintTaskEntity
    {
        public string callSystem { get; set; }

        public string operater { get; set; }

        public string printLocation { get; set; }

        public List<PrintDocumentsDTO> documents { get; set; }

        public List<OutputConfigDTO> outputConfig { get; set; }
    }
}
