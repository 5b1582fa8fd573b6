/*
 * Gives the running program's executable file name, without its folder, for the log factories.
 */
namespace TELVOVIO.OpenCloudPrint.PrintClient
{
    using System.Diagnostics;
    using System.IO;

    internal class AppDescriptor
    {
        /// <summary>
        /// Read from the current process once, when first used; it can be set afterwards.
        /// </summary>
        internal static string AppName { get; set; } = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
    }
}
