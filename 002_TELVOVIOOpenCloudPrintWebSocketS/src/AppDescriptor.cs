/*
 * Holds the running executable's file name, which each class uses to tag its log factory.
 */
namespace TELVOVIO.OpenCloudPrint.WebSocketSharp
{
    using System.Diagnostics;
    using System.IO;

    internal class AppDescriptor
    {
        internal static string AppName { get; set; } = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
    }
}
