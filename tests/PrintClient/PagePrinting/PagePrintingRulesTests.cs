/*
 * Checks rules of the older page print path, from parsing an HTML table down to dispatching a
 * print message. Parsed tables must record spans and covered cells, and analysed cells must come
 * out as one text and one style map each. Table bitmaps must split into pages and draw a
 * row-spanning cell as one box. A table item running past its box must continue on further preview
 * pages, and a negative printer offset from the memory cache must shift the preview. A message
 * with no known print type must print nothing. Images are measured with Documents.Dark, and the
 * tests that go through the running program call Started.Ensure first.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.Common.Utilities;
using TELVOVIO.OpenCloudPrint.PrintClient.Print;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd.htmlTable;
using TELVOVIO.OpenCloudPrint.Tests.Common;
using Xunit;
using static TELVOVIO.OpenCloudPrint.Tests.PrintClient.PagePrinting.Pages;
using static TELVOVIO.OpenCloudPrint.Tests.PrintClient.Rendering.Documents;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient.PagePrinting
{
    public class PagePrintingRulesTests
    {
        /// <summary>
        /// Three columns, where the header "Fruit" spans two columns, "apple" spans both body rows
        /// and the footer "total" spans two columns, so every kind of span turns up once.
        /// </summary>
        private const string SpanTable = "<table><thead><tr><th colspan='2'>Fruit</th><th>Qty</th></tr></thead>" +
            "<tbody><tr><td rowspan='2'>apple</td><td>red</td><td>3</td></tr><tr><td>green</td><td>4</td></tr></tbody>" +
            "<tfoot><tr><td colspan='2'>total</td><td>7</td></tr></tfoot></table>";

        [Fact]
        public void HtmlTableReadsHeadBodyFootAndCellSpans()
        {
            var table = new CreateTablePlus().CreateTable(SpanTable);

            Assert.Equal(new[] { "Fruit:2", "Qty:1" }, table.Thead.Rows.Single().Cells.Select(td => td.Text + ":" + td.ColSpan));
            // Each row is flattened to text:colspan x rowspan per cell, with ^ for a covered cell.
            // The covered slot under apple is kept as a placeholder, so every row still has three
            // cells.
            var body = table.Tbody.Rows.Select(tr => string.Join("|", tr.Cells.Select(td => (td.Covered ? "^" : td.Text) + ":" + td.ColSpan + "x" + td.RowSpan))).ToList();
            // The footer row is expected in Tbody.Rows after the two body rows.
            Assert.Equal(new[] { "apple:1x2|red:1x1|3:1x1", "^:1x1|green:1x1|4:1x1", "total:2x1|7:1x1" }, body);
        }

        [Fact]
        public void HtmlAnalysisGivesEachCellOneValueAndEachCellAStyleMap()
        {
            // The inner <b> tag is stripped and its text is joined to the rest of the cell. The
            // second cell declares color twice.
            var table = new AnalysisHtml().procssHtmlTable("<table><tbody><tr><td colspan='2'><b>apple</b> red</td><td style='color:red;color:blue'>3</td></tr></tbody></table>");

            Assert.Equal(new[] { "apple red", "3" }, table.TbodyRows.Single());
            // A colspan attribute becomes an entry in the cell's style map. For a property
            // repeated in the style attribute, only its last value is kept.
            Assert.Equal(new[] { "colspan=2", "color=blue" }, table.TbodyStyles.Select(s => string.Join(",", s.Select(kv => kv.Key + "=" + kv.Value))));
        }

        [Fact]
        public void TableImagesHoldAPageEachAndDrawASpanningCellAsOneBox()
        {
            // Twenty more body rows make the table too tall for one 200-high image, so it has to
            // split into pages.
            var rows = string.Concat(Enumerable.Range(1, 20).Select(i => $"<tr><td>row {i}</td><td>{i}</td><td>x</td></tr>"));

            var pages = new TableToBitImage().getBitmap(300, 200, SpanTable.Replace("</tbody>", rows + "</tbody>"));

            Assert.True(pages.Count >= 3, pages.Count + " pages");
            // Each page has dark pixels in its top 40 rows, so the header is drawn again on every
            // page.
            Assert.All(pages, page => Assert.True(Dark(page, 0, 0, 300, 40) > 100));
            var first = pages[0];
            // Scans the column at x = 150 for single dark pixels, which are the horizontal rules
            // between rows.
            var lines = Enumerable.Range(1, 100).Where(y => Dark(first, 150, y, 1, 1) == 1).ToList();
            Assert.True(lines.Count >= 4, "rows: " + string.Join(",", lines));
            // The test takes lines[1] as the rule under the "red" row. That row sits inside
            // apple's row span, so the rule must stop short of the first column and only cross the
            // second.
            var underApple = lines[1];
            Assert.True(Dark(first, 5, underApple, 90, 1) == 0, "no line across the spanning cell at " + underApple);
            Assert.True(Dark(first, 105, underApple, 90, 1) > 80, "line across the next column at " + underApple);
            // lines[2] is apple's bottom edge, so this rule runs across the first column as well.
            Assert.True(Dark(first, 5, lines[2], 90, 1) > 80, "line under the spanning cell at " + lines[2]);
        }

        [Fact]
        public void TableRunningPastItsBoxGoesOnOverFurtherPagesWithItsHeaderWhenShowHeaderIs1()
        {
            Started.Ensure();
            var rows = string.Concat(Enumerable.Range(1, 30).Select(i => $"<tr><td>row {i}</td><td></td></tr>"));
            // Builds a 400 x 300 page holding a table item whose 100-high box at top 40 cannot
            // hold 30 rows. The page filter and showHeader vary per call.
            Func<string, string, JObject> page = (pageFilter, showHeader) =>
            {
                var p = new JObject { ["width"] = "400", ["height"] = "300", ["pageFilter"] = pageFilter, ["items"] = new JArray(new JObject
                {
                    ["type"] = "stable", ["left"] = "10", ["top"] = "40", ["width"] = "380", ["height"] = "100", ["showHeader"] = showHeader,
                    ["content"] = "<table><thead><tr><th>Item</th><th>Qty</th></tr></thead><tbody>" + rows + "</tbody></table>"
                }) };
                return p;
            };

            // There are three previews: continuation with a header, continuation without a header,
            // and pageFilter 0.
            var images = new PrintPreView().StartView(new JArray(page("1", "1"), page("1", ""), page("0", "1"))).Select(Image).ToList();

            // Pages are stacked into one image, so a height of at least 600 means a second
            // 300-high page was added.
            Assert.True(images[0].Height >= 600, "pages: " + images[0].Height / 300.0);
            // The value y = 313 is 13 below the top of page 2. The right-hand body cells are
            // empty, so any ink there on page 2 can only come from the repeated "Qty" header.
            Assert.True(Dark(images[0], 13, 313, 184, 13) > 10, "page 2 starts with a row");
            Assert.True(Dark(images[0], 203, 313, 184, 13) > 5, "the header on page 2");
            Assert.Equal(images[0].Height, images[1].Height);
            Assert.True(Dark(images[1], 13, 313, 184, 13) > 10, "page 2 starts with a row");
            // With showHeader empty, the right column at the top of page 2 stays blank.
            Assert.Equal(0, Dark(images[1], 203, 313, 184, 13));
            // With pageFilter 0 the table is cut at its box and the preview keeps a single page.
            Assert.Equal(300, images[2].Height);
        }

        [Fact]
        public void NegativeLeftOffsetOfThePrinterMovesThePreviewLeft()
        {
            Started.Ensure();
            var page = Page("");
            // Item 1 of the page is the barcode. Moving it to x = 100 leaves room for it to shift
            // left.
            page["items"][1]["left"] = "100";
            Func<int> barcodeLeft = () =>
            {
                var image = Image(new PrintPreView().StartView(new JArray(page))[0]);
                // Returns the first column with ink in rows 60 to 69, which is the barcode's left
                // edge.
                return Enumerable.Range(0, 400).First(x => Dark(image, x, 60, 1, 10) > 0);
            };
            var left = barcodeLeft();
            try
            {
                // The key is the printer name followed by "-OffsetLeft". Page("") prints on "PDF",
                // so this entry applies to it.
                MemoryCacheUtil<int>.Set("PDF-OffsetLeft", -5);
                Assert.InRange(left - barcodeLeft(), 18, 21);
            }
            finally
            {
                // The offset is reset even when the assert fails, so later previews on the same
                // printer are not shifted.
                MemoryCacheUtil<int>.Set("PDF-OffsetLeft", 0);
            }
        }

        [Fact]
        public void UnknownOrMissingPrintTypeDoesNothing()
        {
            Started.Ensure();
            var marker = Marker();
            // Log lengths are taken before dispatching so that only lines written afterwards are
            // searched.
            var logged = LoggingTests.ReadLog("Info").Length;
            var message = new JObject { ["key"] = marker, ["printData"] = new JArray(Page(marker)) };

            // The first dispatch has no printType at all. The second dispatch sends the same
            // message with the unknown type "9".
            new PrintDispatcher().Dispatch2(message.ToString());
            message["printType"] = "9";
            new PrintDispatcher().Dispatch2(message.ToString());

            Assert.DoesNotContain(marker, LoggingTests.ReadLog("Info", logged));
        }
    }
}
