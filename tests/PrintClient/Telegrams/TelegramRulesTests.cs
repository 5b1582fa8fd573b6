/*
 * Exercises the telegram rules against the started program: how PrintTaskDistribute routes a print
 * telegram or a task form, which code a failed command gets for its order type, how an unknown
 * printer name falls back to the default, how fast print refuses work when its queue is full, and
 * how RSAUtile splits long text into key-sized blocks. Printing is checked through the PDF the
 * named queue writes, found by a marker and a start time. Each PDF is deleted after the check.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Autofac;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.DataAccess;
using TELVOVIO.OpenCloudPrint.Interfaces.Print;
using TELVOVIO.OpenCloudPrint.IOC;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Common.Utilities;
using TELVOVIO.OpenCloudPrint.PrintClient.Print;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.exception;
using Xunit;
using static TELVOVIO.OpenCloudPrint.Tests.PrintClient.PagePrinting.Pages;
using static TELVOVIO.OpenCloudPrint.Tests.PrintClient.Telegrams.Transports;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient.Telegrams
{
    public class TelegramRulesTests
    {
        [Fact]
        public void PrintTaskDistributeHandsOnByWhatTheTelegramCarries()
        {
            Started.Ensure();
            var marker = Marker();
            // The start time is set one second early so a PDF written right after the call is not
            // missed by the time comparison.
            var since = DateTime.Now.AddSeconds(-1);
            var log = new PrintLog();
            var telegram = new JObject { ["orderType"] = "Print", ["printType"] = "4", ["printName"] = "PDF2", ["key"] = marker, ["printData"] = new JArray(Page("单张 " + marker, "PDF2")) };

            // The printName in the telegram is what ends up in the log and in the queue that wrote
            // the PDF.
            new BasePrintServiceController().PrintTaskDistribute(marker, "test", telegram, ref log);

            Assert.Equal("PDF2", log.PrinterName);
            var pdf = Pdf(marker, since);
            Assert.Equal("PDF2", Queue(pdf));
            File.Delete(pdf);
            // A Print telegram without printData throws a PrintException whose message is only the
            // code JDE0001000.
            var error = Assert.Throws<PrintException>(() => new BasePrintServiceController().PrintTaskDistribute("k", "test", new JObject { ["orderType"] = "Print" }, ref log));
            Assert.Equal("JDE0001000", error.Message);

            // A task form naming a template that cannot be downloaded gets a 502 reply with total
            // 1-0. The job is still recorded with status 3, a count of 1 and the printer from
            // outputConfig.
            var task = new JObject { ["taskID"] = "t-" + marker, ["operator"] = "tester", ["appKey"] = "wms", ["templateCode"] = "NO_SUCH_TEMPLATE", ["printData"] = new JObject(), ["outputConfig"] = new JObject { ["outputType"] = "0", ["printerName"] = "PDF" } };
            var reply = JObject.Parse(new BasePrintServiceController().PrintTaskDistribute("t-" + marker, "test", task, ref log));
            Assert.Equal(new[] { "false", "502", "1-0", "模板下载失败" }, new[] { (string)reply["success"], (string)reply["status"], (string)reply["detailinfo"]["total"], (string)reply["detailinfo"]["errors"][0]["message"] });
            var job = new PrintJobManager().GetList().Single(j => j.job_id == "t-" + marker);
            Assert.Equal(new int?[] { 3, 1 }, new[] { job.status, job.num });
            Assert.Equal("PDF", job.print_name);
        }

        [Fact]
        public void FailedCommandsAnswerWithTheCodeOfTheirOrderType()
        {
            // Each order type sent without print data answers with its own code: 8 for a single
            // preview, 9 for a multi preview and 2 for Print.
            Assert.Equal(new[] { "8", "9", "2" }, new[] { "PRE_View", "PRE_View:multi", "Print" }.Select(o => (string)Http(new { orderType = o })["code"]));
            var key = "e-" + Marker();
            // Over HTTP, an empty printData array gives status 400 with the code prefixed to the
            // message, and the job record carries the request-error note.
            var failed = Http(new { orderType = "Print", key, printData = new object[0] });
            Assert.Equal(new[] { "400", "JDE0001000打印数据为空" }, new[] { (string)failed["status"], (string)failed["content"] });
            Assert.Equal("请求报文错误", new PrintJobManager().GetList().Single(j => j.job_id == key).note);

            using (var client = new Transports(Servers[1]))
            {
                // The same failures over a WebSocket server carry the order type's code, success
                // false, the empty-data message and status 400.
                foreach (var order in new[] { Tuple.Create("PRE_View", "8"), Tuple.Create("PRE_View:multi", "9"), Tuple.Create("Print", "2") })
                {
                    var reply = client.Reply(new { orderType = order.Item1, key = "f1" });
                    Assert.Equal(new[] { order.Item2, "false", "打印数据为空", "400" }, new[] { (string)reply["code"], (string)reply["success"], (string)reply["message"], (string)reply["status"] });
                }
                // SET_DefaultPrinter without a printer name answers with its own code, 10004, and
                // a message naming the empty printer.
                var unnamed = client.Reply(new { orderType = "SET_DefaultPrinter" });
                Assert.Equal(new[] { "10004", "false", "指定打印机为空" }, new[] { (string)unnamed["code"], (string)unnamed["success"], (string)unnamed["message"] });
            }
        }

        [Fact]
        public void UnknownPrinterNamesGiveTheDefaultPrinter()
        {
            // Setting an unknown printer as default still reports success, but its content names
            // PDF, the current default.
            var set = Http(new { orderType = "SET_DefaultPrinter", parameters = new { printName = "NO_SUCH_PRINTER" } });
            Assert.Equal(new[] { "true", "PDF" }, new[] { (string)set["success"], (string)set["content"] });

            var marker = Marker();
            var since = DateTime.Now.AddSeconds(-1);
            var log = new PrintLog();
            // The page names NO_SUCH_PRINTER and the telegram names no printer, so the job lands
            // on PDF.
            new BasePrintServiceController().PrintTaskDistribute(marker, "test", new JObject { ["orderType"] = "Print", ["printData"] = new JArray(Page("默认 " + marker, "NO_SUCH_PRINTER")) }, ref log);
            Assert.Equal("PDF", log.PrinterName);
            var pdf = Pdf(marker, since);
            Assert.Equal("PDF", Queue(pdf));
            File.Delete(pdf);
        }

        [Fact]
        public void FastPrintQueuesOnlyWhileTheQueueHasRoom()
        {
            Started.Ensure();
            var queue = PrintContainer.Container.ResolveNamed<IPrintWrapperService>("PDF2");
            // The PDF2 queue is stopped so nothing drains it while telegrams arrive, and the
            // half-second sleep gives the stop time to take hold.
            queue.StopAsync().Wait();
            Thread.Sleep(500);
            try
            {
                CachUtile.Add("queueSize", "1");
                // With queueSize 1, two telegrams are queued and the third is refused. Queuing
                // therefore goes on while the count has not passed the size: counts 0 and 1
                // accept, count 2 refuses.
                foreach (var queued in new[] { "true", "true", "false" })
                {
                    Assert.Equal(queued, (string)Http(new { orderType = "GET_Version", parameters = new { printName = "PDF2" } }, "fastprint")["Success"]);
                }
                Assert.Equal(2, queue.PrintQueue.Count);
                // With the size dropped to 0 and two telegrams already waiting, the request fails
                // and the queue keeps its two entries.
                CachUtile.Add("queueSize", "0");
                Assert.Equal("Failed", (string)Http(new { orderType = "GET_Version", parameters = new { printName = "PDF2" } }, "fastprint")["Status"]);
                Assert.Equal(2, queue.PrintQueue.Count);
            }
            finally
            {
                Model.TelegramContext queued;
                // Cleanup drains whatever is still queued, restores a size of 100 and restarts the
                // queue, so later tests on PDF2 still print.
                while (queue.PrintQueue.TryDequeue(out queued))
                {
                }
                CachUtile.Add("queueSize", "100");
                queue.StartAsync();
            }
        }

        [Fact]
        public void RsaUtileEncryptsTextOfAnyLengthInBlocksOfTheKey()
        {
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                // Forty repeats make the text's UTF-8 bytes far longer than one block of a
                // 1024-bit key.
                var text = string.Concat(Enumerable.Repeat("电文 telegram ", 40));

                var cipher = Convert.FromBase64String(new RSAUtile(rsa.ToXmlString(false)).Encrypt(text));

                // A 1024-bit key gives 128-byte cipher blocks, so the cipher length is a multiple
                // of 128.
                Assert.Equal(0, cipher.Length % 128);
                // Each 128-byte slice is decrypted on its own with PKCS#1 v1.5 padding (false),
                // and the joined plain bytes must give the text back.
                var plain = Enumerable.Range(0, cipher.Length / 128).SelectMany(i => rsa.Decrypt(cipher.Skip(i * 128).Take(128).ToArray(), false)).ToArray();
                Assert.Equal(text, Encoding.UTF8.GetString(plain));
            }
            Assert.NotEmpty(new RSAUtile("").Encrypt("{}"));
        }
    }
}
