using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Processd.Entity
{
    /// <summary>
    /// An HTML table placed on the page, in print units.
    /// </summary>
    public class TablePlusPro
    {
        public TablePlus Table { get; set; }

        public float Height { get; set; }

        public float Width { get; set; }

        public float Left { get; set; }

        public float Top { get; set; }

        /// <summary>
        /// "1": the header is drawn again on each further page.
        /// </summary>
        public string ShowHeader { get; set; }

        /// <summary>
        /// How cell text fits: see PrintTablePlus.cellMode.
        /// </summary>
        public string CellMode { get; set; }

        /// <summary>
        /// Items to draw on the page where the table ends.
        /// </summary>
        public List<JToken> ItemBelowTable { get; set; } = new List<JToken>();
    }
}
