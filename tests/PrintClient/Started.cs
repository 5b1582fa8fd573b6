using System;
using System.IO;
using Program = TELVOVIO.OpenCloudPrint.PrintClient.Program;
using TELVOVIO.OpenCloudPrint.StandInServer;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient
{
    /// <summary>
    /// Starts the stand-in server (on the address the settings name) and the program without its
    /// window, once for the test run.
    /// </summary>
    internal static class Started
    {
        public static readonly string Www = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www");

        private static readonly Lazy<StandInHttpServer> StandIn = new Lazy<StandInHttpServer>(() =>
        {
            var server = new StandInHttpServer(Www, "http://localhost:9120/") { Log = null };
            server.Start();
            Program.Start();
            return server;
        });

        public static void Ensure()
        {
            _ = StandIn.Value;
        }

        /// <summary>
        /// What the stand-in recorded last under the URL path.
        /// </summary>
        public static string LastPosted(string path)
        {
            var folder = new DirectoryInfo(Path.Combine(Www, "posted", path));
            var newest = folder.GetFiles();
            Array.Sort(newest, (a, b) => string.CompareOrdinal(b.Name, a.Name));
            return File.ReadAllText(newest[0].FullName);
        }
    }
}
