using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// The printers of this machine (CUPS queues on Linux).
    /// </summary>
    public static class PrintNames
    {
        /// <summary>
        /// The default printer's name; empty when there is none.
        /// </summary>
        public static string DefaultPrinter
        {
            get { return new PrinterSettings().PrinterName; }
        }

        public static List<string> GetLocalPrinter()
        {
            return PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        }

        /// <summary>
        /// The printer's default paper size, in hundredths of an inch.
        /// </summary>
        public static PaperSize GetPrinterPaperSize(string printer)
        {
            return new PrinterSettings { PrinterName = printer }.DefaultPageSettings.PaperSize;
        }
    }
}
