// Stand-in for Spire.PDF (FreeSpire.PDF), which no registry here serves: the members that
// FilePrintHandler calls. CUPS prints PDF files itself, so Print hands the loaded file to the
// printer's queue with lp.
using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;

namespace Spire.Pdf
{
    /// <summary>
    /// A PDF file to print.
    /// </summary>
    public class PdfDocument
    {
        private string file;

        public PdfPrintSettings PrintSettings { get; } = new PdfPrintSettings();

        public void LoadFromFile(string filename)
        {
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("PDF file not found", filename);
            }
            file = Path.GetFullPath(filename);
        }

        /// <summary>
        /// Prints the file on PrintSettings.PrinterName, or on the default printer when it is
        /// empty; throws when lp refuses the job.
        /// </summary>
        public void Print()
        {
            var arguments = string.IsNullOrEmpty(PrintSettings.PrinterName) ? "" : "-d \"" + PrintSettings.PrinterName + "\" ";
            var start = new ProcessStartInfo("lp", arguments + "-t \"" + Path.GetFileName(file) + "\" -- \"" + file + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            using (var lp = Process.Start(start))
            {
                lp.StandardOutput.ReadToEnd();
                var error = lp.StandardError.ReadToEnd();
                lp.WaitForExit();
                if (lp.ExitCode != 0)
                {
                    throw new InvalidOperationException("lp: " + error.Trim());
                }
            }
        }
    }

    /// <summary>
    /// How a PdfDocument is printed.
    /// </summary>
    public class PdfPrintSettings
    {
        public string PrinterName { get; set; }

        /// <summary>
        /// Kept for the callers; lp shows no dialog.
        /// </summary>
        public PrintController PrintController { get; set; }
    }
}
