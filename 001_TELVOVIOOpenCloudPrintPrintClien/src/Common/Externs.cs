using Winspool;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// The calls into the Windows spooler (winspool.drv); on Linux the stand-in Winspool.Spooler takes
    /// them to CUPS.
    /// </summary>
    public static class Externs
    {
        /// <summary>
        /// PRINTER_INFO_2.Status flags.
        /// </summary>
        public const int PRINTER_STATUS_PAUSED = 0x1;

        public const int PRINTER_STATUS_PRINTING = 0x400;

        /// <summary>
        /// winspool SetDefaultPrinter: makes the printer the default; true on success.
        /// </summary>
        public static bool SetDefaultPrinter(string Name)
        {
            return Spooler.SetDefaultPrinter(Name);
        }

        /// <summary>
        /// winspool OpenPrinter and GetPrinter (level 2): the printer's status flags
        /// (PRINTER_INFO_2.Status, 0 ready); false when there is no such printer.
        /// </summary>
        public static bool GetPrinterStatus(string printerName, out int status)
        {
            return Spooler.GetPrinterStatus(printerName, out status);
        }
    }
}
