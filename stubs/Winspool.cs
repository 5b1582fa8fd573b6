// Stand-in for the Windows spooler (winspool.drv): the calls Externs makes, SetDefaultPrinter and
// the printer's status of GetPrinter (level 2). On Linux the spooler is CUPS, so they run lpadmin
// and lpstat.
using System.Diagnostics;
using System.Drawing.Printing;

namespace Winspool
{
    /// <summary>
    /// The spooler's calls, taken to CUPS.
    /// </summary>
    public static class Spooler
    {
        /// <summary>
        /// PRINTER_INFO_2.Status flags that CUPS can tell.
        /// </summary>
        private const int PRINTER_STATUS_PAUSED = 0x1;

        private const int PRINTER_STATUS_PRINTING = 0x400;

        /// <summary>
        /// Makes the queue the default (lpadmin -d); true on success. Mono reads the default printer
        /// again only when the installed printers are read, so they are.
        /// </summary>
        public static bool SetDefaultPrinter(string pszPrinter)
        {
            string output;
            var done = Run("lpadmin", "-d \"" + pszPrinter + "\"", out output);
            var printers = PrinterSettings.InstalledPrinters;
            return done;
        }

        /// <summary>
        /// The queue's status from lpstat -p: 0 idle, PRINTER_STATUS_PRINTING while it prints,
        /// PRINTER_STATUS_PAUSED when it is disabled; false when there is no such queue.
        /// </summary>
        public static bool GetPrinterStatus(string pPrinterName, out int status)
        {
            string output;
            status = 0;
            if (string.IsNullOrEmpty(pPrinterName) || !Run("lpstat", "-p \"" + pPrinterName + "\"", out output))
            {
                return false;
            }
            if (output.Contains(" disabled"))
            {
                status = PRINTER_STATUS_PAUSED;
            }
            else if (output.Contains(" now printing"))
            {
                status = PRINTER_STATUS_PRINTING;
            }
            return true;
        }

        private static bool Run(string program, string arguments, out string output)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["LC_ALL"] = "C";
            using (var process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0;
            }
        }
    }
}
