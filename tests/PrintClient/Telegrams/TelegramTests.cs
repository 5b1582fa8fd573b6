/*
 * Drives the running print client end to end, over HTTP and over each WebSocket server, and checks
 * the reply to each order type: printer listing, version, machine identifiers, default printer,
 * previews, printing, version-3 commands, task forms, refusals and fast print. Each reply is
 * compared field by field as a string array, so one assertion covers code, success flag, key and
 * content. Printing tests tag each page with a marker, wait for the PDF that contains it, check
 * which queue wrote it, and delete it. Pdfs polls for several such PDFs at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.Common;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.DataAccess;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using Xunit;
using static TELVOVIO.OpenCloudPrint.Tests.PrintClient.PagePrinting.Pages;
using static TELVOVIO.OpenCloudPrint.Tests.PrintClient.Telegrams.Transports;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient.Telegrams
{
    public class TelegramTests
    {
        [Fact]
        public void CommandsAnswerOverHttpAndEveryWebSocketServer()
        {
            // GET_Printers answers with code 6, echoes the key and lists both queues joined by a
            // comma. The default is PDF here, so tests that change it set it back.
            var printers = Http(new { orderType = "GET_Printers", key = "c1" });
            Assert.Equal(new[] { "6", "true", "c1", "PDF,PDF2", "PDF" }, new[] { (string)printers["code"], (string)printers["success"], (string)printers["key"], (string)printers["content"], (string)printers["detailinfo"]["defaultPrinter"] });
            var version = Http(new { orderType = "GET_Version" });
            Assert.Equal(new[] { "10005", "3.0.0" }, new[] { (string)version["code"], (string)version["content"] });
            // The UUID and CPU serial replies are compared with what AppManagementInfo computes in
            // this process, which runs on the same machine.
            Assert.Equal(AppManagementInfo.GetUUID(), (string)Http(new { orderType = "GET_UUID" })["content"]);
            Assert.Equal(AppManagementInfo.GetCpuSerialNum(), (string)Http(new { orderType = "GET_CPUSerialNum" })["content"]);

            // Each WebSocket server, plain and TLS, must give the same answers as HTTP.
            foreach (var server in Servers)
            {
                using (var client = new Transports(server))
                {
                    printers = client.Reply(new { orderType = "GET_Printers", key = "c2" });
                    Assert.Equal(new[] { "6", "c2", "PDF,PDF2" }, new[] { (string)printers["code"], (string)printers["key"], (string)printers["content"] });
                    Assert.Equal(AppManagementInfo.GetUUID(), (string)client.Reply(new { orderType = "GET_UUID" })["content"]);
                }
            }
        }

        [Fact]
        public void SetDefaultPrinterMakesThePrinterTheDefaultThatGetPrintersReports()
        {
            try
            {
                var set = Http(new { orderType = "SET_DefaultPrinter", parameters = new { printName = "PDF2" } });
                Assert.Equal(new[] { "10004", "true", "设置为默认打印机成功！" }, new[] { (string)set["code"], (string)set["success"], (string)set["message"] });
                Assert.Equal("PDF2", PrintNames.DefaultPrinter);
                Assert.Equal("PDF2", (string)Http(new { orderType = "GET_Printers" })["detailinfo"]["defaultPrinter"]);
                // The default is also checked at the system level through lpstat, so the command
                // changes the system default printer and not only the program's own record.
                Assert.Contains("system default destination: PDF2", Rendering.DocumentRenderingTests.Run("lpstat", "-d"));

                using (var client = new Transports(Servers[1]))
                {
                    Assert.Equal("true", (string)client.Reply(new { orderType = "SET_DefaultPrinter", parameters = new { printName = "PDF" } })["success"]);
                    Assert.Equal("PDF", (string)client.Reply(new { orderType = "GET_Printers" })["detailinfo"]["defaultPrinter"]);
                }
            }
            finally
            {
                // The finally block restores PDF as the system default, because other tests expect
                // PDF as the fallback printer.
                Externs.SetDefaultPrinter("PDF");
            }
        }

        [Fact]
        public void PreviewsAnswerWithTheImagesOfTheirPages()
        {
            // A two-page preview over HTTP returns code 8 and one image, placed in both content
            // and detailinfo.imgdata.
            var preview = Http(new { orderType = "PRE_View", key = "v1", printData = new[] { Page("第一页"), Page("第二页") } });

            Assert.Equal(new[] { "8", "true" }, new[] { (string)preview["code"], (string)preview["success"] });
            Assert.Equal((string)preview["content"], (string)preview["detailinfo"]["imgdata"]);
            var image = Image((string)preview["content"]);
            Assert.Equal(new Size(400, 300), image.Size);
            // The image is 400 by 300, and the 200 by 24 area at (10,10) must score above 20 on
            // Dark, which shows the first page's text was drawn.
            Assert.True(Rendering.Documents.Dark(image, 10, 10, 200, 24) > 20, "text");

            using (var client = new Transports(Servers[0]))
            {
                // PRE_View:multi returns code 9 with one 400 by 300 image per page, and content
                // holds those images joined by commas.
                var multi = client.Reply(new { orderType = "PRE_View:multi", key = "v2", printData = new[] { Page("第一页"), Page("第二页"), Page("第三页") } });
                Assert.Equal("9", (string)multi["code"]);
                var images = multi["detailinfo"]["imgdata"].Values<string>().ToArray();
                Assert.Equal(3, images.Length);
                Assert.Equal(string.Join(",", images), (string)multi["content"]);
                Assert.All(images, i => Assert.Equal(new Size(400, 300), Image(i).Size));
            }
        }

        [Fact]
        public void PrintPrintsThePagesOnTheNamedQueueAndRecordsTheJob()
        {
            var marker = Marker();
            var since = DateTime.Now.AddSeconds(-1);
            var page = Page("HTTP " + marker);
            // printerName is removed from the page, so the queue is chosen by
            // parameters.printName, here PDF2.
            page.Remove("printerName");

            var reply = Http(new { orderType = "Print", key = "print-" + marker, parameters = new { printName = "PDF2" }, printData = new[] { page } });

            Assert.Equal(new[] { "2", "true", "1-1" }, new[] { (string)reply["code"], (string)reply["success"], (string)reply["detailinfo"]["total"] });
            var pdf = Pdf(marker, since);
            Assert.Equal("PDF2", Queue(pdf));
            File.Delete(pdf);
            var job = new PrintJobManager().GetList().Single(j => j.job_id == "print-" + marker);
            // The job is recorded with status 2 and a count of 1 on PDF2.
            Assert.Equal(new int?[] { 2, 1 }, new[] { job.status, job.num });
            Assert.Equal("PDF2", job.print_name);

            // With getPrinterStatus at 1, a second message with code 10002 and the printer's
            // status follows the reply, and Next waits for it. The finally block turns the setting
            // off again.
            CachUtile.Add("getPrinterStatus", "1");
            try
            {
                using (var client = new Transports(Servers[2]))
                {
                    reply = client.Reply(new { orderType = "Print", key = "wss-" + marker, printData = new[] { Page("WSS " + marker) } });
                    Assert.Equal(new[] { "2", "true", "wss-" + marker }, new[] { (string)reply["code"], (string)reply["success"], (string)reply["key"] });
                    var status = JObject.Parse(client.Next());
                    Assert.Equal(new[] { "10002", "wss-" + marker, "PDF" }, new[] { (string)status["code"], (string)status["key"], (string)status["detailinfo"]["printer"] });
                    // Both 0 and 2 are accepted as the reported status.
                    Assert.Contains((string)status["status"], new[] { "0", "2" });
                }
            }
            finally
            {
                CachUtile.Add("getPrinterStatus", "0");
            }
            // This telegram gives no printName, and its page ends up on PDF.
            pdf = Pdf("WSS " + marker, since);
            Assert.Equal("PDF", Queue(pdf));
            File.Delete(pdf);
        }

        [Fact]
        public void Version3TelegramsGetTheirHandlersAnswer()
        {
            // Version 3 telegrams use cmd and requestId instead of orderType and key. The reply
            // echoes both, with code 1000 and the version under detail.
            var reply = Http(new { version = "3", cmd = "get_version", requestId = "h3" });
            Assert.Equal(new[] { "get_version", "h3", "1000", "3.0.0" }, new[] { (string)reply["cmd"], (string)reply["requestId"], (string)reply["code"], (string)reply["detail"]["version"] });

            using (var client = new Transports(Servers[2]))
            {
                reply = client.Reply(new { version = "3", cmd = "get_version", requestId = "w3" });
                Assert.Equal(new[] { "get_version", "w3", "1000", "3.0.0" }, new[] { (string)reply["cmd"], (string)reply["requestId"], (string)reply["code"], (string)reply["detail"]["version"] });
            }
        }

        [Fact]
        public void TaskFormPrintsEveryPrinterOutputAndNamesMissingFields()
        {
            var marker = Marker(10);
            var since = DateTime.Now.AddSeconds(-1);
            var printData = JObject.Parse(V3.Telegrams.Data("任务 " + marker, "苹果 apple"));
            // Two outputs name printers, and the one with outputType 1 names none, so only two
            // PDFs are expected.
            var outputConfig = new object[] { new { outputType = "0", printerName = "PDF" }, new { outputType = "1" }, new { outputType = "0", printerName = "PDF2" } };

            using (var client = new Transports(Servers[0]))
            {
                // A task form answers once per printer output, so the second answer is read with
                // Next. Both carry code 2, the taskID as key and total 1-1.
                var replies = new[] { client.Reply(new { taskID = "task-" + marker, @operator = "tester", appKey = "wms", templateCode = "T001", printData, outputConfig }), JObject.Parse(client.Next()) };
                Assert.All(replies, r => Assert.Equal(new[] { "2", "true", "task-" + marker, "1-1" }, new[] { (string)r["code"], (string)r["success"], (string)r["key"], (string)r["detailinfo"]["total"] }));
                var pdfs = Pdfs(marker, since, 2);
                Assert.Equal(new[] { "PDF", "PDF2" }, pdfs.Select(Queue).OrderBy(q => q));
                // Pages strips all white space, so the expected receiver line has none between the
                // label and the name.
                Assert.All(pdfs, pdf => Assert.Contains("收件人：任务" + marker, V3.Telegrams.Pages(pdf)[0]));
                pdfs.ForEach(File.Delete);

                // Without templateCode and printData the reply is 401, and the message names both
                // missing fields.
                var missing = client.Reply(new { taskID = "task-" + marker, @operator = "tester", appKey = "wms", outputConfig });
                Assert.Equal(new[] { "task-" + marker, "401", "缺少必填字段,templateCode,printData" }, new[] { (string)missing["taskID"], (string)missing["code"], (string)missing["msg"] });
            }
        }

        [Fact]
        public void TelegramsWithoutOrderTypeOrContentAreRefused()
        {
            // Over HTTP a telegram without orderType gets a message about the undefined field,
            // while the WebSocket servers answer with the missing-parameter message and status
            // 401.
            var reply = Http(new { key = "n1" });
            Assert.Equal(new[] { "2", "false", "orderType undifined" }, new[] { (string)reply["code"], (string)reply["success"], (string)reply["message"] });

            foreach (var server in Servers)
            {
                using (var client = new Transports(server))
                {
                    reply = client.Reply(new { key = "n2" });
                    Assert.Equal(new[] { "2", "false", "缺少参数:orderType", "401" }, new[] { (string)reply["code"], (string)reply["success"], (string)reply["message"], (string)reply["status"] });
                    // An empty message gets a plain-text answer, not JSON, so Send is used instead
                    // of Reply.
                    Assert.StartsWith("Telegram Is Null Or Empty", client.Send(""));
                }
            }
        }

        [Fact]
        public void FastPrintPrintsOnTheNamedPrintersQueue()
        {
            var marker = Marker();
            var since = DateTime.Now.AddSeconds(-1);

            var reply = Http(new { orderType = "Print", key = "fast-" + marker, parameters = new { printName = "PDF2" }, printData = new[] { Page("FAST " + marker, "PDF2") } }, "fastprint");

            // The fastprint controller replies with capitalised field names and its own message,
            // and it still prints on PDF2.
            Assert.Equal(new[] { "2", "true", "PrintJob Excuted" }, new[] { (string)reply["Code"], (string)reply["Success"], (string)reply["Message"] });
            var pdf = Pdf(marker, since);
            Assert.Equal("PDF2", Queue(pdf));
            File.Delete(pdf);
        }

        /// <summary>
        /// The PDFs written since the time whose text holds the marker, once there are as many as
        /// expected.
        /// </summary>
        private static List<string> Pdfs(string marker, DateTime since, int expected)
        {
            var pdfs = new List<string>();
            // Polls every half second for up to 120 tries, about a minute, and rescans the whole
            // folder each time. The loop stops once at least the expected count is found, and the
            // assertion fails if the count never matched or went past it.
            for (var i = 0; i < 120 && pdfs.Count < expected; i++, Thread.Sleep(500))
            {
                // Only PDFs written since the start time whose text holds the marker count, so
                // older prints and other tests' prints are ignored.
                pdfs = Directory.GetFiles(PdfFolder, "*.pdf").Where(f => File.GetLastWriteTime(f) >= since && PdfText(f).Contains(marker)).ToList();
            }
            Assert.Equal(expected, pdfs.Count);
            return pdfs;
        }
    }
}
