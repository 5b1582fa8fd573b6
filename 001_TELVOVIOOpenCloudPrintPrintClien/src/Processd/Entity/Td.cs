using System.Collections.Generic;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Processd.Entity
{
    /// <summary>
    /// A table cell: its text (lines split at &lt;br&gt;), the columns it spans and its CSS style
    /// (names in lower case).
    /// </summary>
    public class Td
    {
        public string Text { get; set; }

        public int ColSpan { get; set; } = 1;

        /// <summary>
        /// The rows the cell spans from its row down, its own row included.
        /// </summary>
        public int RowSpan { get; set; } = 1;

        /// <summary>
        /// True for the place, in a lower row, of a cell spanning down from above: an empty cell
        /// whose RowSpan counts the rows the span still covers.
        /// </summary>
        public bool Covered { get; set; }

        public Dictionary<string, string> Style { get; set; } = new Dictionary<string, string>();
    }
}
