using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using static TELVOVIO.OpenCloudPrint.Tests.PrintClient.Rendering.DocumentRenderingTests;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient.PagePrinting
{
    /// <summary>
    /// Pages of the older print path (400 x 300 print units: a text, a barcode and an HTML table)
    /// and the PDF files the cups-pdf queues make of them.
    /// </summary>
    internal static class Pages
    {
        public static JObject Page(string text, string printer = "PDF")
        {
            var page = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "pageprinting", "page.json")));
            page["items"][0]["content"] = text;
            page["printerName"] = printer;
            return page;
        }

        public static Bitmap Image(string base64)
        {
            return new Bitmap(new MemoryStream(Convert.FromBase64String(base64)));
        }

        /// <summary>
        /// Where the cups-pdf queues write their PDF files.
        /// </summary>
        public static readonly string PdfFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

        /// <summary>
        /// The PDF written since the time whose text holds the marker, both with their white space
        /// left out (pdftotext puts spaces between glyphs set apart); null when none comes.
        /// </summary>
        public static string Pdf(string marker, DateTime since)
        {
            for (var i = 0; i < 120; i++, Thread.Sleep(500))
            {
                var pdf = Directory.GetFiles(PdfFolder, "*.pdf").Where(f => File.GetLastWriteTime(f) >= since).FirstOrDefault(f => Regex.Replace(PdfText(f), @"\s", "").Contains(Regex.Replace(marker, @"\s", "")));
                if (pdf != null)
                {
                    return pdf;
                }
            }
            return null;
        }

        public static int PageCount(string pdf)
        {
            return int.Parse(Run("pdfinfo", pdf).Split('\n').First(l => l.StartsWith("Pages:")).Substring(6).Trim());
        }

        public static string Text(string pdf, int page)
        {
            return PdfText(pdf, $"-f {page} -l {page}");
        }

        /// <summary>
        /// The PDF's text, read by pdftotext with the options.
        /// </summary>
        public static string PdfText(string pdf, string options = "")
        {
            return Run("pdftotext", $"{options} \"{pdf}\" -");
        }

        /// <summary>
        /// A marker to find a printed PDF by: hex digits without "ff", which the fonts set as a
        /// ligature that pdftotext does not read back as two letters.
        /// </summary>
        public static string Marker(int length = 12)
        {
            return Guid.NewGuid().ToString("N").Substring(0, length).Replace('f', '9');
        }

        /// <summary>
        /// The queue that printed the file; cups-pdf names it after its job ("..._job_ID.pdf").
        /// </summary>
        public static string Queue(string pdf)
        {
            var id = Regex.Match(pdf, @"job_(\d+)\.pdf$").Groups[1].Value;
            var line = Run("lpstat", "-W all -o").Split('\n').FirstOrDefault(l => Regex.IsMatch(l, $@"^\S+-{id}\s"));
            return line?.Substring(0, line.IndexOf("-" + id + " ", StringComparison.Ordinal));
        }
    }
}
