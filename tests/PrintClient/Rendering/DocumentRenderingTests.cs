/*
 * Renders documents of a 400 x 300 page through the newer render services and checks the preview
 * images and the printed PDFs. Previews come from Documents.Preview at one pixel per print unit,
 * so the pixel boxes in the asserts match item coordinates. Other tests print through
 * RenderMultiPrintServiceImp to the PDF queue and find the file by a marker. Run starts a
 * command-line tool and returns its standard output; the PDF helpers use it for pdftotext, pdfinfo
 * and lpstat.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.exception;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.impl;
using TELVOVIO.OpenCloudPrint.Tests.Common;
using Xunit;
using ZXing;
using static TELVOVIO.OpenCloudPrint.Tests.PrintClient.Rendering.Documents;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient.Rendering
{
    public class DocumentRenderingTests
    {
        [Fact]
        public void PreviewShowsEachElementInItsBox()
        {
            var image = Preview(Items("document.json"));

            Assert.Equal(400, image.Width);
            Assert.Equal(300, image.Height);
            // The barcode and QR code are decoded from the boxes they occupy, which proves both
            // their position and their content.
            Assert.Equal("JD0012345678", BarCodeTests.Decode(Crop(image, 200, 35, 190, 45), BarcodeFormat.CODE_128));
            Assert.Equal("订单 No.42", BarCodeTests.Decode(Crop(image, 10, 85, 70, 70), BarcodeFormat.QR_CODE));
            Assert.True(Dark(image, 10, 5, 200, 20) > 20, "page header text");
            Assert.True(Dark(image, 10, 35, 180, 40) > 100, "text");
            foreach (var row in new[] { 85, 105, 125, 145 })
            {
                Assert.True(Dark(image, 93, row + 3, 94, 14) > 10, "table cell, left column, at " + row);
                Assert.True(Dark(image, 193, row + 3, 94, 14) > 5, "table cell, right column, at " + row);
            }
            // Every pixel of this 36 x 36 box must be dark.
            Assert.Equal(36 * 36, Dark(image, 302, 87, 36, 36));
            // These boxes must be left blank.
            Assert.Equal(0, Dark(image, 10, 165, 70, 100));
            Assert.Equal(0, Dark(image, 300, 185, 90, 85));
        }

        [Fact]
        public void PrintingWritesThePagesToTheQueue()
        {
            Started.Ensure();
            var marker = PagePrinting.Pages.Marker();
            var items = Items("document.json");
            // The marker goes into the page header text, so Pdf can find the file from page 1.
            items[0]["children"][0]["content"] = "页头 " + marker;
            // Thirty rows cannot fit a 200-high box, so with pageFilter 1 the table continues over
            // further pages.
            var rows = string.Concat(Enumerable.Range(1, 30).Select(i => $"<tr><td>row {i}</td><td>{i}</td></tr>"));
            var table = new JArray(new JObject
            {
                ["type"] = "stable", ["left"] = "10", ["top"] = "40", ["width"] = "380", ["height"] = "200", ["showHeader"] = "1",
                ["content"] = "<table><thead><tr><th>Item</th><th>Qty</th></tr></thead><tbody>" + rows + "</tbody></table>"
            });
            var started = DateTime.Now.AddSeconds(-1);

            var printer = new RenderMultiPrintServiceImp { printer = "PDF", requestId = marker, documentWidth = 400, documentHeight = 300, pageFilter = "1" };
            printer.StartRender(new JArray(Document("d1", items), Document("d2", table)));

            var pdf = PagePrinting.Pages.Pdf(marker, started);
            Assert.NotNull(pdf);
            var pages = PagePrinting.Pages.PageCount(pdf);
            // d1 fills one page and the table at least two, so a single PDF holds both documents.
            Assert.True(pages >= 3, pages + " pages");
            Assert.Contains("收件人：张三", PagePrinting.Pages.Text(pdf, 1));
            Assert.Contains("橙子 orange", PagePrinting.Pages.Text(pdf, 1));
            Assert.Contains("页脚 Footer", PagePrinting.Pages.Text(pdf, 1));
            // Page 2 starts with the header "Item" and then row 1. Every later page starts with
            // the header again, followed by a row.
            Assert.Contains("Item\nrow 1\n", PagePrinting.Pages.Text(pdf, 2));
            for (var page = 3; page <= pages; page++)
            {
                Assert.Contains("Item\nrow ", PagePrinting.Pages.Text(pdf, page));
            }
            File.Delete(pdf);
        }

        [Fact]
        public void TableRunningPastThePageGoesOnUnderItsHeaderOnTheNextPage()
        {
            var table = (JObject)Items("table.json")[0];
            var row = table["lists"][0];
            // Twelve copies of the template's first row, each with its own "row i" label.
            table["lists"] = new JArray(Enumerable.Range(1, 12).Select(i =>
            {
                var copy = row.DeepClone();
                copy[0]["children"][0]["value"] = "row " + i;
                return copy;
            }));

            var image = Preview(new JArray(table), "1");

            // Pages are stacked 300 apart, so 600 means exactly two pages.
            Assert.Equal(600, image.Height);
            // Rows are 20 apart, and row 10 is the last one that fits on page 1.
            Assert.True(Dark(image, 13, 223, 94, 14) > 10, "row 10 at the foot of page 1");
            Assert.Equal(0, Dark(image, 13, 243, 94, 50));
            // On page 2 the header is at +23, then row 11 at +43 and row 12 at +63, and nothing
            // follows.
            Assert.True(Dark(image, 13, 305 + 23, 94, 14) > 10, "header at the top of page 2");
            Assert.True(Dark(image, 13, 305 + 63, 94, 14) > 10, "row 12 on page 2");
            Assert.Equal(0, Dark(image, 13, 305 + 83, 94, 100));
        }

        [Fact]
        public void UnknownElementInThePageHeaderFailsTheDocumentWithARenderError()
        {
            Started.Ensure();
            // "hologram" is not a known element type.
            var items = JArray.Parse("[{ 'type': 'pageHeader', 'top': '0', 'height': '30', 'children': [ { 'type': 'hologram', 'content': 'x' } ] }]");
            var printer = new RenderMultiPrintServiceImp { printer = "PDF", requestId = "unknown-element", documentWidth = 400, documentHeight = 300 };

            // The failure surfaces as a PrintException carrying the error code as its message.
            // rdrList still records which document failed and the render error text.
            var error = Assert.Throws<PrintException>(() => printer.StartRender(new JArray(Document("d1", items))));

            Assert.Equal("JDE2000000", error.Message);
            Assert.Equal("d1", printer.rdrList.Single().documentId);
            Assert.Equal("渲染错误", printer.rdrList.Single().message);
        }

        [Fact]
        public void MissingImageIsLoggedAndLeftOutOfThePage()
        {
            var logged = LoggingTests.ReadLog("Error").Length;
            // The image URL points at a file name the local server on 9120 does not serve.
            var items = JArray.Parse("[{ 'type': 'image', 'content': 'http://localhost:9120/images/missing-logo.png', 'left': '10', 'top': '10', 'width': '50', 'height': '50' }," +
                                     " { 'type': 'text', 'content': 'after the image', 'left': '10', 'top': '70', 'width': '150', 'height': '20', 'fontSize': '10' }]");

            var image = Preview(items);

            // The image's box stays blank, yet the text after it is drawn and the URL is written
            // to the Error log.
            Assert.Equal(0, Dark(image, 10, 10, 50, 50));
            Assert.True(Dark(image, 10, 70, 150, 20) > 20);
            Assert.Contains("missing-logo.png", LoggingTests.ReadLog("Error", logged));
        }

        [Fact]
        public void PageHeaderAndFooterChildrenAreDrawnOnceBelowTheirTops()
        {
            var items = JArray.Parse("[{ 'type': 'pageHeader', 'top': '40', 'height': '30', 'children': [ { 'type': 'text', 'content': 'Header', 'left': '10', 'top': '5', 'width': '200', 'height': '20', 'fontSize': '10' } ] }," +
                                     " { 'type': 'pageFooter', 'top': '100', 'height': '30', 'children': [ { 'type': 'text', 'content': 'Footer', 'left': '10', 'top': '5', 'width': '200', 'height': '20', 'fontSize': '10' } ] }]");

            var image = Preview(items);

            // Child positions are offset by their band's top: the header band at 40 plus 5 gives
            // 45, and the footer band at 100 plus 5 gives 105.
            Assert.True(Dark(image, 10, 45, 200, 20) > 20, "header at 45");
            Assert.True(Dark(image, 10, 105, 200, 20) > 20, "footer at 105");
            // Nothing is drawn above the header band or below the footer band.
            Assert.Equal(0, Dark(image, 0, 0, 400, 40));
            Assert.Equal(0, Dark(image, 0, 130, 400, 170));
        }

        [Fact]
        public void TableWithOnlyASummaryRowDrawsIt()
        {
            var table = (JObject)Items("table.json")[0];
            // Removing lists leaves a table with no data rows, so the shown summary row has to sit
            // directly under the header.
            table.Remove("lists");
            table["hideSummary"] = "false";
            table["summaryRow"] = JArray.Parse("[[{ 'show': 'true', 'width': '200', 'height': '20', 'children': [ { 'type': 'jtext', 'value': 'total 42', 'height': '20', 'fontSize': '10' } ] }]]");

            var image = Preview(new JArray(table));

            Assert.True(Dark(image, 13, 43, 194, 14) > 10, "summary row under the header");
        }

        [Fact]
        public void TextThatCannotFitItsBoxShrinksNoFurtherThanTheSmallestSize()
        {
            var marker = PagePrinting.Pages.Marker();
            var logged = LoggingTests.ReadLog("Error").Length;
            // Builds four items, one for each mix of the water and paging types with the lr and tb
            // writing modes. A height of 0 means no font size can fit.
            var items = new JArray(new[] { "water", "paging" }.SelectMany(type => new[] { "lr", "tb" }.Select(mode =>
                new JObject { ["type"] = type, ["content"] = marker + " " + type + " " + mode, ["left"] = "10", ["top"] = "10", ["width"] = "100", ["height"] = "0", ["fontSize"] = "12", ["writingMode"] = mode })));

            Preview(items);

            // No error mentioning the marker may be logged, so shrinking must stop at its smallest
            // size rather than fail.
            Assert.DoesNotContain(marker, LoggingTests.ReadLog("Error", logged));
        }

        [Fact]
        public void RotatedTextThatFailsToDrawLeavesLaterElementsUnrotated()
        {
            // The background colour value is not a colour, so drawing the rotated item fails.
            var items = JArray.Parse("[{ 'type': 'text', 'content': 'turned', 'left': '10', 'top': '10', 'width': '100', 'height': '20', 'rotate': '90', 'backgroundColor': 'no colour', 'zIndex': 1 }," +
                                     " { 'type': 'text', 'content': 'straight text', 'left': '200', 'top': '200', 'width': '150', 'height': '20', 'fontSize': '10', 'zIndex': 2 }]");

            var image = Preview(items);

            // The later item still lands in its own box, so the rotation of the failed item did
            // not carry over.
            Assert.True(Dark(image, 200, 200, 150, 20) > 20, "the later text in its box");
        }

        [Fact]
        public void EmptyDocumentLeavesItsPageBlankAndTheNextDocumentsPrint()
        {
            Started.Ensure();
            var marker = PagePrinting.Pages.Marker();
            var started = DateTime.Now.AddSeconds(-1);
            Func<string, JArray> text = content => new JArray(new JObject { ["type"] = "text", ["content"] = content, ["left"] = "10", ["top"] = "10", ["width"] = "380", ["height"] = "24", ["fontSize"] = "11" });

            var printer = new RenderMultiPrintServiceImp { printer = "PDF", requestId = marker, documentWidth = 400, documentHeight = 300 };
            // The middle document has no items at all.
            printer.StartRender(new JArray(Document("d1", text("first " + marker)), Document("d2", new JArray()), Document("d3", text("third " + marker))));

            // The search uses the last document's text, so the file found holds the whole job.
            var pdf = PagePrinting.Pages.Pdf("third " + marker, started);
            Assert.NotNull(pdf);
            // The empty document still takes a blank page, giving three pages.
            Assert.Equal(3, PagePrinting.Pages.PageCount(pdf));
            Assert.Contains("first " + marker, PagePrinting.Pages.Text(pdf, 1));
            File.Delete(pdf);
        }

        internal static string Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                // Standard output is read to its end before waiting, so a child process that fills
                // the pipe cannot block on the wait.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
