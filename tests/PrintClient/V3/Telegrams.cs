using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Common.Utilities;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.handlers;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient.V3
{
    /// <summary>
    /// Version-3 telegrams made by hand, run as the HTTP host runs them, and what they print.
    /// </summary>
    internal static class Telegrams
    {
        public static JObject Run(object telegram)
        {
            Started.Ensure();
            var handler = new PrintTelegramV3Handler(JObject.FromObject(telegram), "test") { logEntity = new PrintLog { ReceiveTime = DateTimeUtil.ConvertDateTimeToLong(DateTime.Now) } };
            return handler.HttpServiceRun();
        }

        /// <summary>
        /// A document's print data for the template T001 the stand-in serves.
        /// </summary>
        public static string Data(string receiver, params string[] goods)
        {
            return JsonConvert.SerializeObject(new
            {
                receiver = new { name = receiver, phone = "13800000000" },
                createTime = 1718020800000,
                payType = "2",
                waybillCode = "JD0001",
                goods = goods.Select(g => new { name = g, qty = 3 })
            });
        }

        public static string Encrypt(string data)
        {
            return AESUtile.Encrypt(data, ConfigurationManager.AppSettings["PrintDataSecretKey"]);
        }

        /// <summary>
        /// The PDF that the cups-pdf queues wrote with the marker.
        /// </summary>
        public static string PrintedPdf(string marker)
        {
            return PagePrinting.Pages.Pdf(marker, DateTime.Now.AddMinutes(-10)) ?? throw new TimeoutException("no PDF printed with " + marker);
        }

        /// <summary>
        /// The texts of the PDF's pages, read with the pdftotext options (e.g. a crop box), without
        /// white space (pdftotext puts spaces between glyphs set apart).
        /// </summary>
        public static string[] Pages(string pdf, string options = "")
        {
            var pages = PagePrinting.Pages.PdfText(pdf, options).Split('\f');
            return pages.Take(pages.Length - 1).Select(Text).ToArray();
        }

        private static string Text(string text)
        {
            return Regex.Replace(text, @"\s", "");
        }

        /// <summary>
        /// The texts of the pages printed with the marker; the PDF is deleted.
        /// </summary>
        public static string[] PrintedPages(string marker)
        {
            var pdf = PrintedPdf(marker);
            var pages = Pages(pdf);
            File.Delete(pdf);
            return pages;
        }

        /// <summary>
        /// A one-page PDF that shows the text (ASCII).
        /// </summary>
        public static byte[] Pdf(string text)
        {
            var content = $"BT /F1 18 Tf 40 760 Td ({text}) Tj ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = objects.Select((o, i) =>
            {
                var offset = pdf.Length;
                pdf.Append($"{i + 1} 0 obj\n{o}\nendobj\n");
                return offset;
            }).ToList();
            var xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
