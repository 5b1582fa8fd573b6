/*
 * Runs messages through PrintDispatcher.Dispatch2 and checks the cups-pdf output of the older page
 * print path. A batch push (printType 2) prints every page of printData to the queue it names.
 * Header and footer items given only on page 1 reappear at the same height on page 2. The preview
 * draws each page with its table grid. A pull (printType 1) fetches order data from the local
 * server on port 9120, fills the template once per order, prints it, posts a callback report and
 * records the job. Each printing test stamps a fresh marker into its text, finds its PDF with
 * Pages.Pdf after a start time set one second back, and deletes the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.DataAccess;
using TELVOVIO.OpenCloudPrint.PrintClient.Print;
using TELVOVIO.OpenCloudPrint.Tests.Common;
using Xunit;
using ZXing;
using static TELVOVIO.OpenCloudPrint.Tests.PrintClient.PagePrinting.Pages;
using static TELVOVIO.OpenCloudPrint.Tests.PrintClient.Rendering.Documents;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient.PagePrinting
{
    public class PagePrintingTests
    {
        [Fact]
        public void BatchPushPrintsEachPageOfTheJobOnItsQueue()
        {
            Started.Ensure();
            var marker = Marker();
            // Pages.Pdf keeps files written at or after this time. Going back one second keeps a
            // PDF written in the same second as the dispatch.
            var since = DateTime.Now.AddSeconds(-1);
            // Page sets each page's printerName to PDF2 as well, so both the message and its pages
            // point at that queue.
            var message = new JObject { ["printType"] = "2", ["printName"] = "PDF2", ["key"] = marker, ["printData"] = new JArray(Page("第一页 " + marker, "PDF2"), Page("第二页 " + marker, "PDF2")) };

            new PrintDispatcher().Dispatch2(message.ToString());

            var pdf = Pdf(marker, since);
            Assert.NotNull(pdf);
            Assert.Equal(2, PageCount(pdf));
            // Queue finds the queue through lpstat from the job id in the cups-pdf file name,
            // which proves PDF2 was used rather than the default PDF.
            Assert.Equal("PDF2", Queue(pdf));
            Assert.Contains("第一页 " + marker, Text(pdf, 1));
            Assert.Contains("第二页 " + marker, Text(pdf, 2));
            Assert.Contains("pear", Text(pdf, 2));
            File.Delete(pdf);
        }

        [Fact]
        public void PageHeaderAndFooterKeepTheirPlaceOnLaterPagesWithoutTheirOwn()
        {
            Started.Ensure();
            var marker = Marker();
            var since = DateTime.Now.AddSeconds(-1);
            var first = Page("第一页 " + marker, "PDF2");
            // Each spec reads as type:top:text. It adds a pageHeader at top 100 and a pageFooter
            // at top 200, each with a text child at left 220, to the first page only.
            foreach (var part in new[] { "pageHeader:100:HEAD", "pageFooter:200:FOOT" }.Select(p => p.Split(':')))
            {
                ((JArray)first["items"]).Add(JObject.Parse("{ 'type': '" + part[0] + "', 'top': '" + part[1] + "', 'height': '30', 'children': [ { 'type': 'text', 'content': '" + part[2] + marker +
                    "', 'left': '220', 'top': '5', 'width': '170', 'height': '20', 'fontSize': '10' } ] }"));
            }
            var message = new JObject { ["printType"] = "2", ["printName"] = "PDF2", ["key"] = marker, ["printData"] = new JArray(first, Page("第二页 " + marker, "PDF2")) };

            new PrintDispatcher().Dispatch2(message.ToString());

            var pdf = Pdf(marker, since);
            // Runs pdftotext -bbox on one page and takes the yMin of the word whose text is the
            // word plus the marker. The result is "" when the word is missing.
            Func<int, string, string> top = (page, word) => Regex.Match(Rendering.DocumentRenderingTests.Run("pdftotext", $"-bbox -f {page} -l {page} \"{pdf}\" -"), "yMin=\"([0-9.]+)\"[^>]*>" + word + marker).Groups[1].Value;
            // This guards the comparisons below, which would also pass if the header were missing
            // from both pages.
            Assert.NotEqual("", top(1, "HEAD"));
            Assert.Equal(top(1, "HEAD"), top(2, "HEAD"));
            Assert.Equal(top(1, "FOOT"), top(2, "FOOT"));
            File.Delete(pdf);
        }

        [Fact]
        public void PreviewDrawsEachPageWithItsTableCells()
        {
            Started.Ensure();

            // Returns one base64 image for each page of the JArray.
            var images = new PrintPreView().StartView(new JArray(Page("第一页"), Page("第二页")));

            Assert.Equal(2, images.Count);
            var image = Image(images[1]);
            Assert.Equal(400, image.Width);
            Assert.Equal(300, image.Height);
            Assert.True(Dark(image, 10, 10, 200, 24) > 20, "text");
            Assert.Equal("JD0012345678", BarCodeTests.Decode(Crop(image, 10, 40, 190, 50), BarcodeFormat.CODE_128));
            // The table rows start 19 units apart. Cells are probed 3 units inside their borders,
            // and the rule above each row must cover most of its 376-wide span.
            foreach (var row in new[] { 100, 119, 138 })
            {
                Assert.True(Dark(image, 13, row + 3, 184, 13) > 10, "left cell at " + row);
                Assert.True(Dark(image, 203, row + 3, 184, 13) > 5, "right cell at " + row);
                Assert.True(Dark(image, 12, row, 376, 1) > 300, "line above the row at " + row);
            }
            // The rule under the table is at y = 157, which is 138 + 19.
            Assert.True(Dark(image, 12, 157, 376, 1) > 300, "line under the table");
            // Nothing is drawn below the table.
            Assert.Equal(0, Dark(image, 10, 160, 380, 130));
        }

        [Fact]
        public void PullWithMergeFillsTheTemplateWithEachOrderPrintsAndReportsTheJob()
        {
            Started.Ensure();
            var marker = Marker();
            var since = DateTime.Now.AddSeconds(-1);
            // ${receiver} is filled from each order's data, so one template gives one page per
            // order.
            var template = Page("收件人：${receiver} " + marker);
            // The page size is given in centimetres rather than print units.
            template["width"] = "10.16cm";
            template["height"] = "7.62cm";
            var message = new JObject
            {
                ["printType"] = "1", ["printName"] = "PDF2", ["key"] = marker, ["cookies"] = "sid=" + marker, ["isUseCatch"] = "1", ["tempType"] = "1",
                ["orderNos"] = "P1,P2", ["callDataUrl"] = "http://localhost:9120/pull/data", ["callBackUrl"] = "http://localhost:9120/pull/callback", ["orderTemplate"] = template
            };

            new PrintDispatcher().Dispatch2(message.ToString());

            var pdf = Pdf(marker, since);
            Assert.NotNull(pdf);
            Assert.Equal(2, PageCount(pdf));
            Assert.Equal("PDF2", Queue(pdf));
            // Order P1 fills page 1 and P2 fills page 2, in the order listed in orderNos.
            Assert.Contains("收件人：张三 " + marker, Text(pdf, 1));
            Assert.Contains("收件人：李四 " + marker, Text(pdf, 2));
            File.Delete(pdf);
            string report = null;
            // Polls for up to 30 s (60 tries, 500 ms apart) for a callback file under
            // posted/pull/callback that holds this marker. The report is sent separately from
            // printing.
            for (var i = 0; i < 60 && report == null; i++, Thread.Sleep(500))
            {
                var folder = new DirectoryInfo(Path.Combine(Started.Www, "posted", "pull", "callback"));
                report = folder.Exists ? folder.GetFiles().Select(f => File.ReadAllText(f.FullName)).FirstOrDefault(r => r.Contains(marker)) : null;
            }
            Assert.NotNull(report);
            // The callback carries the message's cookies as a Cookie header, along with the
            // message key.
            Assert.Contains("Cookie: sid=" + marker, report);
            Assert.Contains("\"key\":\"" + marker + "\"", report);
            // The job row is found by its note, which holds the message key. Its num counts the
            // two printed orders.
            var job = new PrintJobManager().GetList().Single(j => j.note == marker);
            Assert.Equal("PDF2", job.print_name);
            Assert.Equal(2, job.num);
        }
    }
}
