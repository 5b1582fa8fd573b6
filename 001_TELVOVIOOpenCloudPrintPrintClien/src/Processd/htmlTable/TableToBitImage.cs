using System.Collections.Generic;
using System.Drawing;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Processd.htmlTable
{
    /// <summary>
    /// Draws an HTML table as images, a page each.
    /// </summary>
    public class TableToBitImage
    {
        /// <summary>
        /// One white bitmap of width x height a page of the first table of the HTML, its rows
        /// drawn by PrintTablePlus; the header is drawn on the first page only.
        /// </summary>
        public List<Bitmap> getBitmap(int width, int height, string html)
        {
            var table = new CreateTablePlus().CreateTable(html);
            var drawer = new PrintTablePlus();
            var pages = new List<Bitmap>();
            do
            {
                var page = new Bitmap(width, height);
                using (var g = Graphics.FromImage(page))
                {
                    g.Clear(Color.White);
                    // One less than the bitmap, so the right and bottom borders fall inside it.
                    drawer.pintTableData(g, ref table, 0, 0, width - 1, height - 1);
                }
                pages.Add(page);
            }
            while (table.IsNext);
            return pages;
        }
    }
}
