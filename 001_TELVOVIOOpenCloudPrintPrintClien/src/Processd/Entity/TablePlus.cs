namespace TELVOVIO.OpenCloudPrint.PrintClient.Processd.Entity
{
    /// <summary>
    /// An HTML table read by CreateTablePlus. PrintTablePlus takes the rows it draws out of it, so
    /// what is left is the part for the next page.
    /// </summary>
    public class TablePlus
    {
        /// <summary>
        /// The table's width: between 0 and 1 a share of the element's width (from a "%" width),
        /// 0 when the HTML gives none.
        /// </summary>
        public float Width { get; set; }

        public string Html { get; set; }

        /// <summary>
        /// The element type: "stable" or "html".
        /// </summary>
        public string Type { get; set; }

        public int PageCount { get; set; }

        /// <summary>
        /// The table's "pageFilter" attribute; 1 lets the table go on over further pages.
        /// </summary>
        public int PageFilter { get; set; }

        /// <summary>
        /// Whether cells have borders; a table attribute border="0" turns them off.
        /// </summary>
        public bool Border { get; set; } = true;

        /// <summary>
        /// The header rows; drawn once, then emptied.
        /// </summary>
        public TableSection Thead { get; set; } = new TableSection();

        /// <summary>
        /// The body rows, then the foot rows.
        /// </summary>
        public TableSection Tbody { get; set; } = new TableSection();

        /// <summary>
        /// True when body rows are left for the next page.
        /// </summary>
        public bool IsNext { get; set; }
    }
}
