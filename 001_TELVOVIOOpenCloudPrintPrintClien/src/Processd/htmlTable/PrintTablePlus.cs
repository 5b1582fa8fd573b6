using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd.Entity;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Processd.htmlTable
{
    /// <summary>
    /// Draws a TablePlus into a box, in print units. A column's width is the first CSS width (px or
    /// %) given in it by a row without colspan; columns without one share what is left, and all
    /// are scaled to the box width.
    /// </summary>
    public class PrintTablePlus
    {
        /// <summary>
        /// Space a further page leaves above (20) and below (5) the table, as the renderers place it.
        /// </summary>
        private const float NextPageMargins = 25;

        private const float Padding = 2;

        /// <summary>
        /// How cell text fits: "" one line a text line, "compress-wrap" wrapped in the row with the
        /// font made smaller until it fits, any other mode (such as "pre-wrap") wrapped with the
        /// row grown to fit.
        /// </summary>
        public string cellMode { get; set; } = "";

        /// <summary>
        /// The pages the table needs: the first holds height, the header included; each further
        /// page holds pageHeight less its margins.
        /// </summary>
        public int CalTablePage(Graphics g, TablePlus table, float width, float height, float pageHeight)
        {
            var widths = ColumnWidths(table, width);
            var room = height - (table.Thead?.Rows.Sum(tr => RowHeight(g, tr, widths)) ?? 0);
            int pages = 1, onPage = 0;
            foreach (var tr in table.Tbody.Rows)
            {
                var rowHeight = RowHeight(g, tr, widths);
                if (rowHeight > room && onPage > 0)
                {
                    pages++;
                    room = pageHeight - NextPageMargins;
                    onPage = 0;
                }
                room -= rowHeight;
                onPage++;
            }
            return pages;
        }

        /// <summary>
        /// Draws the header, then the body rows that fit the box (at least one), at (left + x, top).
        /// The drawn rows are taken out of the table, the header included (put it back to repeat
        /// it), and IsNext tells whether rows are left.
        /// </summary>
        public void pintTableData(Graphics g, ref TablePlus table, float left, float top, float width, float height, float x = 0)
        {
            var widths = ColumnWidths(table, width);
            var y = top;
            foreach (var tr in table.Thead?.Rows ?? new List<Tr>())
            {
                y += DrawRow(g, table, tr, widths, left + x, y, RowHeight(g, tr, widths));
            }
            if (table.Thead != null)
            {
                table.Thead.Rows = new List<Tr>();
            }
            var drawn = 0;
            foreach (var tr in table.Tbody.Rows)
            {
                var rowHeight = RowHeight(g, tr, widths);
                if (drawn > 0 && y + rowHeight > top + height)
                {
                    break;
                }
                y += DrawRow(g, table, tr, widths, left + x, y, rowHeight);
                drawn++;
            }
            table.Tbody.Rows.RemoveRange(0, drawn);
            table.IsNext = table.Tbody.Rows.Count > 0;
        }

        private float DrawRow(Graphics g, TablePlus table, Tr tr, float[] widths, float left, float top, float rowHeight)
        {
            var column = 0;
            foreach (var td in tr.Cells)
            {
                var cellLeft = left + widths.Take(column).Sum();
                var cellWidth = widths.Skip(column).Take(td.ColSpan).Sum();
                column += td.ColSpan;
                if (table.Border)
                {
                    // No line between a cell spanning down and its places in the rows below.
                    g.DrawLine(Pens.Black, cellLeft, top, cellLeft, top + rowHeight);
                    g.DrawLine(Pens.Black, cellLeft + cellWidth, top, cellLeft + cellWidth, top + rowHeight);
                    if (!td.Covered)
                    {
                        g.DrawLine(Pens.Black, cellLeft, top, cellLeft + cellWidth, top);
                    }
                    if (td.RowSpan <= 1)
                    {
                        g.DrawLine(Pens.Black, cellLeft, top + rowHeight, cellLeft + cellWidth, top + rowHeight);
                    }
                }
                var box = new RectangleF(cellLeft + Padding, top, cellWidth - 2 * Padding, rowHeight);
                var font = CellFont(td);
                // NoClip, as the text elements draw.
                var format = new StringFormat { LineAlignment = StringAlignment.Center, Alignment = Align(td), FormatFlags = StringFormatFlags.NoClip };
                if (cellMode == "")
                {
                    format.FormatFlags |= StringFormatFlags.NoWrap;
                }
                else if (cellMode == "compress-wrap")
                {
                    while (font.Size > 1 && g.MeasureString(td.Text, font, (int)box.Width, format).Height > box.Height)
                    {
                        var smaller = FontUtility.CreateFont(font.FontFamily.Name, font.Size - 0.25f, font.Style);
                        font.Dispose();
                        font = smaller;
                    }
                }
                g.DrawString(td.Text, font, Brushes.Black, box, format);
                format.Dispose();
                font.Dispose();
            }
            return rowHeight;
        }

        /// <summary>
        /// The tallest of the cells' CSS heights and text heights.
        /// </summary>
        private float RowHeight(Graphics g, Tr tr, float[] widths)
        {
            float rowHeight = 0;
            var column = 0;
            foreach (var td in tr.Cells)
            {
                var cellWidth = widths.Skip(column).Take(td.ColSpan).Sum() - 2 * Padding;
                column += td.ColSpan;
                using (var font = CellFont(td))
                {
                    var text = td.Text == "" ? " " : td.Text;
                    var textHeight = cellMode == "" || cellMode == "compress-wrap"
                        ? g.MeasureString(text, font).Height
                        : g.MeasureString(text, font, (int)cellWidth).Height;
                    rowHeight = new[] { rowHeight, textHeight + Padding, Length(td, "height", 0) }.Max();
                }
            }
            return rowHeight;
        }

        private static float[] ColumnWidths(TablePlus table, float width)
        {
            var rows = (table.Thead?.Rows ?? new List<Tr>()).Concat(table.Tbody.Rows).ToList();
            var columns = rows.Count == 0 ? 0 : rows.Max(tr => tr.Cells.Sum(td => td.ColSpan));
            var plain = rows.Where(tr => tr.Cells.Count == columns).ToList();
            var widths = Enumerable.Range(0, columns).Select(i => plain.Select(tr => Length(tr.Cells[i], "width", width)).FirstOrDefault(w => w > 0)).ToArray();
            var unset = widths.Count(w => w <= 0);
            var rest = unset == 0 ? 0 : System.Math.Max(width - widths.Sum(), width / columns * unset) / unset;
            widths = widths.Select(w => w > 0 ? w : rest).ToArray();
            var scale = widths.Sum() > 0 ? width / widths.Sum() : 0;
            return widths.Select(w => w * scale).ToArray();
        }

        /// <summary>
        /// A CSS length of the cell in print units: px (with or without "px") or % of whole; 0
        /// when missing or not a number.
        /// </summary>
        private static float Length(Td td, string name, float whole)
        {
            if (!td.Style.TryGetValue(name, out var value))
            {
                return 0;
            }
            value = value.Trim().ToLower();
            var percent = value.EndsWith("%");
            float.TryParse(value.Replace("px", "").TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number);
            return percent ? number / 100 * whole : number;
        }

        /// <summary>
        /// The cell's font: CSS font-family (default 黑体), font-size in px as points (default 12,
        /// made 1.57 smaller from 5 on, as the text elements do for printers) and font-weight.
        /// </summary>
        private static Font CellFont(Td td)
        {
            td.Style.TryGetValue("font-family", out var family);
            family = string.IsNullOrEmpty(family) ? "黑体" : family.Split(',')[0].Trim().Trim('"', '\'');
            var size = Length(td, "font-size", 0);
            size = size <= 0 ? 12 : size;
            td.Style.TryGetValue("font-weight", out var weight);
            var bold = weight == "bold" || weight == "bolder" || (int.TryParse(weight, out var number) && number >= 600);
            return FontUtility.CreateFont(family, size >= 5 ? size - 1.57f : size, bold ? FontStyle.Bold : FontStyle.Regular);
        }

        private static StringAlignment Align(Td td)
        {
            td.Style.TryGetValue("text-align", out var align);
            switch (align)
            {
                case "center":
                    return StringAlignment.Center;
                case "right":
                case "end":
                    return StringAlignment.Far;
                default:
                    return StringAlignment.Near;
            }
        }
    }
}
