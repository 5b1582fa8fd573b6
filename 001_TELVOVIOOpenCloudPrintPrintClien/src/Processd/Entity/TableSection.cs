using System.Collections.Generic;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Processd.Entity
{
    /// <summary>
    /// Rows of a table part (thead, or tbody with tfoot).
    /// </summary>
    public class TableSection
    {
        public List<Tr> Rows { get; set; } = new List<Tr>();
    }
}
