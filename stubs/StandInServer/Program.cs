// Entry point of the stand-in for the outside HTTP servers that the program calls; see
// StandInHttpServer.cs.
using System;
using System.Threading;

namespace TELVOVIO.OpenCloudPrint.StandInServer
{
    public static class Program
    {
        /// <summary>
        /// Serves args[0] on args[1] (default http://localhost:9120/) until Enter is pressed; with
        /// no console to read from, until the process is ended.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: TELVOVIO.OpenCloudPrint.StandInServer.exe FOLDER [URL-PREFIX]");
                return 2;
            }
            using (var server = new StandInHttpServer(args[0], args.Length > 1 ? args[1] : "http://localhost:9120/"))
            {
                server.Start();
                Console.WriteLine("Serving {0} on {1}", args[0], server.Prefix);
                if (Console.IsInputRedirected || Console.ReadLine() == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            return 0;
        }
    }
}
