using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using TELVOVIO.OpenCloudPrint.Common;
using TELVOVIO.OpenCloudPrint.DataAccess;
using Xunit;
using static TELVOVIO.OpenCloudPrint.Tests.PrintClient.Rendering.Documents;
using static TELVOVIO.OpenCloudPrint.Tests.PrintClient.V3.Telegrams;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient.V3
{
    public class V3TelegramTests
    {
        [Fact]
        public void CommonCommandsAnswerWithThisMachinesValues()
        {
            var printers = Run(new { version = "3", cmd = "get_printers", requestId = "r1" });
            Assert.Equal(new[] { "get_printers", "r1", "1000" }, new[] { (string)printers["cmd"], (string)printers["requestId"], (string)printers["code"] });
            // The two printer queues are compared after sorting, so the order the reply lists them
            // in does not matter.
            Assert.Equal(new[] { "PDF", "PDF2" }, printers["detail"]["printers"].Values<string>().OrderBy(p => p));
            Assert.Equal("PDF", (string)printers["detail"]["defaultPrinter"]);

            // The command name is sent in upper case, and it is expected to be answered like the
            // lower-case commands.
            Assert.Equal("3.0.0", (string)Run(new { version = "3", cmd = "GET_VERSION", requestId = "r2" })["detail"]["version"]);
            Assert.Equal(AppManagementInfo.GetUUID(), (string)Run(new { version = "3", cmd = "get_uuid", requestId = "r3" })["detail"]["uuid"]);
            // The serial must be exactly 16 upper-case hex digits and equal to what
            // AppManagementInfo computes locally.
            var serial = (string)Run(new { version = "3", cmd = "get_cpuserialnum", requestId = "r4" })["detail"]["cpuSerialNum"];
            Assert.Matches("^[0-9A-F]{16}$", serial);
            Assert.Equal(serial, AppManagementInfo.GetCpuSerialNum());
        }

        [Fact]
        public void PreviewGivesTheImagesOfEveryDocument()
        {
            // Both documents use template T001. The first has two goods rows and the second has
            // one, and the last checks rely on that difference.
            var task = new
            {
                callSystem = "wms", operater = "tester",
                documents = new[]
                {
                    new { documentId = "p1", templateCode = "T001", printData = Data("张三", "苹果", "香蕉") },
                    new { documentId = "p2", templateCode = "T001", printData = Data("李四", "橙子") }
                }
            };

            var reply = Run(new { version = "3", cmd = "pre_view", requestId = "preview-1", task });

            Assert.Equal("1000", (string)reply["code"]);
            Bitmap image;
            using (var stream = new MemoryStream(Convert.FromBase64String((string)reply["detail"]["imgdata"])))
            {
                image = new Bitmap(stream);
            }
            // The preview stacks the documents vertically, with the second starting at row 305. A
            // height of at least 605 rows leaves room for both.
            Assert.Equal(400, image.Width);
            Assert.True(image.Height >= 605, image.Height + " rows");
            foreach (var top in new[] { 0, 305 })
            {
                // Each document must show ink where the receiver line and the first goods row sit,
                // measured from that document's top.
                Assert.True(Dark(image, 40, top + 10, 200, 22) > 50, "receiver of the document at " + top);
                Assert.True(Dark(image, 13, top + 113, 100, 14) > 10, "first goods row at " + top);
            }
            Assert.True(Dark(image, 13, 133, 100, 14) > 10, "second goods row of the first document");
            // The second goods row area holds ink only in the first document, because the second
            // document has a single goods item.
            Assert.Equal(0, Dark(image, 13, 305 + 133, 100, 14));
        }

        [Fact]
        public void PrintMergesTheDataAndPrintsEveryDocumentOnTheNamedQueue()
        {
            // The marker goes into the request id and the receiver text, so this run's PDF and job
            // can be told apart from others.
            var marker = PagePrinting.Pages.Marker(10);
            var requestId = "print-" + marker;
            var task = new
            {
                callSystem = "wms", operater = "tester",
                documents = new[]
                {
                    new { documentId = "d1", templateCode = "T001", dataType = "", printData = Data("甲 " + marker, "苹果 apple") },
                    new { documentId = "d2", templateCode = "T001", dataType = "encrypt", printData = Encrypt(Data("乙 " + marker, "橙子 orange")) }
                },
                outputConfig = new[] { new { outputType = "0", printerName = "PDF2" } }
            };

            var reply = Run(new { version = "3", cmd = "print", requestId, task });

            Assert.Equal("1000", (string)reply["code"]);
            var pdf = PrintedPdf(marker);
            var pages = Pages(pdf);
            // Text from a cropped page region holds the counter "document n of 2" for each page,
            // read before the PDF is deleted.
            Assert.Equal(new[] { "第1单共2单", "第2单共2单" }, Pages(pdf, "-x 175 -y 190 -W 110 -H 25"));
            File.Delete(pdf);
            Assert.Equal(2, pages.Length);
            // Spaces in the data are absent from the extracted text, so "苹果 apple" is matched as
            // "苹果apple".
            Assert.Contains("收件人：甲" + marker, pages[0]);
            Assert.Contains("苹果apple", pages[0]);
            Assert.Contains("收件人：乙" + marker, pages[1]);
            Assert.Contains("橙子orange", pages[1]);
            var job = new PrintJobManager().GetList().Single(j => j.job_id == requestId);
            // The stored job must have status 2, num 2 (the document count) and version 3.
            Assert.Equal(new int?[] { 2, 2, 3 }, new[] { job.status, job.num, job.version });
            Assert.Equal("PDF2", job.print_name);
            Assert.Contains("\"Key\":\"" + requestId + "\"", PostedLog(requestId));
        }

        [Fact]
        public void PrintWithOneBadDocumentPrintsTheOthersAndCountsTheFailure()
        {
            var marker = PagePrinting.Pages.Marker(10);
            var task = new
            {
                callSystem = "wms", operater = "tester",
                documents = new[]
                {
                    new { documentId = "bad", templateCode = "NO_SUCH_TEMPLATE", printData = Data("丙") },
                    new { documentId = "good", templateCode = "T001", printData = Data("丁 " + marker, "梨 pear") }
                },
                outputConfig = new[] { new { outputType = "0", printerName = "PDF" } }
            };

            var reply = Run(new { version = "3", cmd = "print", requestId = "bad-" + marker, task });

            // Code 1001 with "partial failure, 1 failed" means the good document still printed.
            // The single failed entry names the bad document with "template download failed".
            Assert.Equal("1001", (string)reply["code"]);
            Assert.Equal("部分失败，失败1条", (string)reply["message"]);
            var failed = reply["detail"]["output"].Single()["info"].Single();
            Assert.Equal("bad", (string)failed["documentId"]);
            Assert.Equal("模板下载失败", (string)failed["message"]);
            var page = PrintedPages(marker).Single();
            Assert.Contains("梨pear", page);
            // The good document is counted as 2 of 2, so the counter includes the failed document.
            Assert.Contains("第2单共2单", page);
        }

        [Fact]
        public void FilePrintPrintsPdfsGivenAsBase64AndByUrl()
        {
            var marker = PagePrinting.Pages.Marker(10);
            Started.Ensure();
            Directory.CreateDirectory(Path.Combine(Started.Www, "files"));
            // The file for the URL document is placed under Started.Www/files, which the URL on
            // localhost:9120 points at.
            File.WriteAllBytes(Path.Combine(Started.Www, "files", marker + ".pdf"), Pdf("by url " + marker));
            var documents = new[]
            {
                new { documentId = "f1", fileType = "pdf", fileSrcMode = "base64", fileSrcData = Convert.ToBase64String(Pdf("as base64 " + marker)) },
                new { documentId = "f2", fileType = "pdf", fileSrcMode = "url", fileSrcData = "http://localhost:9120/files/" + marker + ".pdf" }
            };
            var outputConfig = new[] { new { outputType = "0", printerName = "PDF" } };

            // The one-second margin keeps files written just before the request inside the window
            // that the later temp-file check inspects.
            var since = DateTime.Now.AddSeconds(-1);

            var reply = Run(new { version = "3", cmd = "fileprint", requestId = "file-" + marker, task = new { callSystem = "wms", operater = "tester", documents, outputConfig } });

            Assert.Equal("1000", (string)reply["code"]);
            // No temp file ending in ".pdf.pdf" may have been written during this run.
            Assert.DoesNotContain(Directory.GetFiles(AppManagementInfo.GetResourceTempFileFolder, "*.pdf.pdf"), file => File.GetLastWriteTime(file) >= since);
            // Extracted text drops spaces, so "as base64 "+marker is found as "asbase64"+marker.
            Assert.Equal("asbase64" + marker, PrintedPages("asbase64" + marker).Single());
            Assert.Equal("byurl" + marker, PrintedPages("byurl" + marker).Single());

            var unsupported = new[] { new { documentId = "f3", fileType = "docx", fileSrcMode = "base64", fileSrcData = "AAAA" } };
            reply = Run(new { version = "3", cmd = "fileprint", requestId = "file-docx", task = new { callSystem = "wms", operater = "tester", documents = unsupported, outputConfig } });
            // A docx document makes the whole request fail with JDE0100001 and "unsupported file
            // type".
            Assert.Equal("JDE0100001", (string)reply["code"]);
            Assert.Equal("不支持的文件类型", (string)reply["message"]);
        }

        [Fact]
        public void WrongTelegramsAnswerWithTheirErrorCodes()
        {
            // Eleven documents are one more than the count accepted in case e4.
            var tooMany = Enumerable.Range(0, 11).Select(i => new { documentId = "d" + i, templateCode = "T001", printData = "{}" }).ToArray();
            var cases = new[]
            {
                Tuple.Create((object)new { version = "3", requestId = "e1" }, "JDE0000002", "缺少参数:cmd"),
                Tuple.Create((object)new { version = "3", cmd = "print" }, "JDE0000002", "缺少参数:requestId"),
                Tuple.Create((object)new { version = "3", cmd = "print", requestId = "e3", task = new { operater = "tester", documents = tooMany } }, "JDE0000002", "缺少参数:callSystem"),
                Tuple.Create((object)new { version = "3", cmd = "print", requestId = "e4", task = new { callSystem = "wms", operater = "tester", documents = tooMany } }, "JDE0000004", "文档数量超过上限"),
                Tuple.Create((object)new { version = "3", cmd = "fly", requestId = "e5" }, "JDE0000005", "不支持的指令:fly")
            };
            foreach (var c in cases)
            {
                var reply = Run(c.Item1);
                Assert.Equal(c.Item2, (string)reply["code"]);
                Assert.Equal(c.Item3, (string)reply["message"]);
            }
        }

        /// <summary>
        /// The print log the stand-in gateway received for the request.
        /// </summary>
        private static string PostedLog(string requestId)
        {
            var folder = Path.Combine(Started.Www, "posted", "gateway", "printlog");
            // Polls up to 40 times with a 250 ms sleep after each miss, about ten seconds in all.
            // An empty string comes back when no posted file mentions the request, which makes the
            // caller's Contains assertion fail.
            for (var i = 0; i < 40; i++, Thread.Sleep(250))
            {
                var log = Directory.Exists(folder) ? Directory.GetFiles(folder).Select(File.ReadAllText).FirstOrDefault(t => t.Contains(requestId)) : null;
                if (log != null)
                {
                    return log;
                }
            }
            return "";
        }
    }
}
