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

        public Dictionary<string, string> Style { get; set; } = new Dictionary<string, string>();
    }
}
