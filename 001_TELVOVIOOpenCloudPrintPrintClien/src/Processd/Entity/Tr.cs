/*
 * A row whose cells, Covered places included, fill its columns in order.
 */
using System.Collections.Generic;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Processd.Entity
{
    public class Tr
    {
        public List<Td> Cells { get; set; } = new List<Td>();
    }
}
