using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd.Entity;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Processd.htmlTable
{
    /// <summary>
    /// Reads the first HTML table of a "stable" or "html" element into a TablePlus.
    /// </summary>
    public class CreateTablePlus
    {
        /// <summary>
        /// The header is the thead's rows, or without a thead the leading rows made of th cells;
        /// the tfoot's rows follow the body. Throws when the content holds no table.
        /// </summary>
        public TablePlus CreateTable(string html)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            var table = doc.DocumentNode.SelectSingleNode("//table");
            if (table == null)
            {
                throw new ArgumentException("No table in the content.");
            }
            string width;
            if (!Styles(table).TryGetValue("width", out width))
            {
                Styles(doc.DocumentNode.SelectSingleNode("//div")).TryGetValue("width", out width);
            }
            float share = 0;
            if (width != null && width.Trim().EndsWith("%"))
            {
                float.TryParse(width.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out share);
            }
            int.TryParse(table.GetAttributeValue("pageFilter", "0"), out var pageFilter);
            var tablePlus = new TablePlus
            {
                Width = share / 100,
                PageFilter = pageFilter,
                Border = table.GetAttributeValue("border", "1") != "0"
            };
            var body = table.SelectNodes("./tbody/tr|./tr")?.ToList() ?? new List<HtmlNode>();
            var head = table.SelectNodes("./thead/tr")?.ToList() ?? body.TakeWhile(tr => tr.SelectNodes("./td") == null && tr.SelectNodes("./th") != null).ToList();
            tablePlus.Thead.Rows = Rows(head);
            tablePlus.Tbody.Rows = Rows(body.Except(head).Concat(table.SelectNodes("./tfoot/tr") ?? Enumerable.Empty<HtmlNode>()));
            return tablePlus;
        }

        /// <summary>
        /// The rows of cells; where a cell spans down (rowspan), the rows below it get a Covered
        /// cell in its columns.
        /// </summary>
        private static List<Tr> Rows(IEnumerable<HtmlNode> trs)
        {
            var rows = new List<Tr>();
            var spans = new Dictionary<int, Td>();
            foreach (var tr in trs)
            {
                var row = new Tr();
                var above = spans;
                spans = new Dictionary<int, Td>();
                var column = 0;
                foreach (var cell in tr.SelectNodes("./td|./th") ?? Enumerable.Empty<HtmlNode>())
                {
                    column = Cover(row, above, spans, column);
                    foreach (var br in cell.SelectNodes(".//br")?.ToList() ?? new List<HtmlNode>())
                    {
                        br.ParentNode.ReplaceChild(cell.OwnerDocument.CreateTextNode("\u0001"), br);
                    }
                    var text = Regex.Replace(HtmlEntity.DeEntitize(cell.InnerText), @"\s+", " ");
                    var style = Styles(cell);
                    if (cell.Name == "th")
                    {
                        AddMissing(style, "font-weight", "bold");
                        AddMissing(style, "text-align", "center");
                    }
                    AddMissing(style, "width", cell.GetAttributeValue("width", null));
                    AddMissing(style, "text-align", cell.GetAttributeValue("align", null));
                    var td = new Td
                    {
                        Text = string.Join("\n", text.Split('\u0001').Select(line => line.Trim())).Trim(),
                        ColSpan = Math.Max(1, cell.GetAttributeValue("colspan", 1)),
                        RowSpan = Math.Max(1, cell.GetAttributeValue("rowspan", 1)),
                        Style = style
                    };
                    row.Cells.Add(td);
                    if (td.RowSpan > 1)
                    {
                        spans[column] = td;
                    }
                    column += td.ColSpan;
                }
                foreach (var start in above.Keys.Where(c => c >= column).OrderBy(c => c).ToList())
                {
                    column = Cover(row, above, spans, Math.Max(column, start));
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Adds to the row a Covered cell for each cell of the row above that spans down into
        /// column and the columns right after it; returns the next free column.
        /// </summary>
        private static int Cover(Tr row, Dictionary<int, Td> above, Dictionary<int, Td> spans, int column)
        {
            while (above.TryGetValue(column, out var span))
            {
                var place = new Td { Text = "", ColSpan = span.ColSpan, RowSpan = span.RowSpan - 1, Covered = true };
                row.Cells.Add(place);
                if (place.RowSpan > 1)
                {
                    spans[column] = place;
                }
                column += span.ColSpan;
            }
            return column;
        }

        /// <summary>
        /// The node's style attribute as name → value, names in lower case.
        /// </summary>
        private static Dictionary<string, string> Styles(HtmlNode node)
        {
            var styles = new Dictionary<string, string>();
            foreach (var declaration in (node?.GetAttributeValue("style", "") ?? "").Split(';'))
            {
                var pair = declaration.Split(new[] { ':' }, 2);
                if (pair.Length == 2)
                {
                    styles[pair[0].Trim().ToLower()] = pair[1].Trim();
                }
            }
            return styles;
        }

        private static void AddMissing(Dictionary<string, string> style, string name, string value)
        {
            if (value != null && !style.ContainsKey(name))
            {
                style[name] = value;
            }
        }
    }
}
