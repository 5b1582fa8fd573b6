/*
 * Checks printer fallback in PrinterUtil and the smartlog switch of SmartlogService against the
 * started program.
 */
using System;
using System.IO;
using System.Linq;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using Xunit;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient.V3
{
    public class PrintRulesTests
    {
        [Fact]
        public void UnknownOrMissingPrintersFallBackToTheDefault()
        {
            Telegrams.Run(new { version = "3", cmd = "get_version", requestId = "p1" });

            Assert.Equal("PDF2", PrinterUtil.CheckPrinter("PDF2"));
            // A name not among the printers, and a null name, both give PDF, the default.
            Assert.Equal("PDF", PrinterUtil.CheckPrinter("No Such Printer"));
            Assert.Equal("PDF", PrinterUtil.CheckPrinter(null));
        }

        [Fact]
        public void PrintLogsAreSentOnlyWhenSmartlogIsOn()
        {
            Started.Ensure();
            var off = Guid.NewGuid().ToString("N");
            var on = Guid.NewGuid().ToString("N");
            // The setting is static state shared with other tests, so it is saved here and
            // restored in the finally block.
            var setting = ConfigurationUtil.EnableSmartlog;
            try
            {
                ConfigurationUtil.EnableSmartlog = "0";
                // With smartlog off, SendLog returns an empty string. With it on, SendLog returns
                // the receiving server's answer.
                Assert.Equal("", new SmartlogService().SendLog(new PrintLog { Key = off }).Result);
                ConfigurationUtil.EnableSmartlog = "1";
                Assert.Contains("print log received", new SmartlogService().SendLog(new PrintLog { Key = on }).Result);
            }
            finally
            {
                ConfigurationUtil.EnableSmartlog = setting;
            }
            // Every posted record is read back, so the check finds the log sent while on and none
            // with the key used while off.
            var posted = Directory.GetFiles(Path.Combine(Started.Www, "posted", "gateway", "printlog")).Select(File.ReadAllText).ToList();
            Assert.Contains(posted, t => t.Contains(on));
            Assert.DoesNotContain(posted, t => t.Contains(off));
        }
    }
}
