/*
 * Starts the program and checks that each server it opens answers. The tests cover the insecure,
 * secure and plain WebSocket servers on ports 9115, 9114 and 9113, a client built from settings,
 * and the Web API on 9112 with its Owin client post. Empty messages must log "Telegram Is Null Or
 * Empty" both as text and as hex raw data. GET_Printers must log its success text, hex-encoded.
 * The log is read only past the length recorded at the start, so older runs cannot match, and each
 * check is polled with WaitFor because logging lags the sends.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using TELVOVIO.OpenCloudPrint.Common;
using TELVOVIO.OpenCloudPrint.PrintClient;
using TELVOVIO.OpenCloudPrint.Tests.Common;
using TELVOVIO.OpenCloudPrint.Tests.PrintClient.Rendering;
using TELVOVIO.OpenCloudPrint.WebSocketSharp;
using Xunit;
using static TELVOVIO.OpenCloudPrint.Tests.WebSocketSharp.InSecureServerTests;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient
{
    public class ProgramStartTests
    {
        [Fact]
        public void ServersStartedByTheProgramAnswer()
        {
            Started.Ensure();
            var logged = LoggingTests.ReadLog("Info").Length;
            // The raw-data log line shows the received bytes in hex, so the expected text is
            // encoded the same way.
            var nullOrEmpty = DataConversion.ByteArrayToHexString(Encoding.UTF8.GetBytes("Telegram Is Null Or Empty "));

            var insecure = new InSecureWebSocketSharpClient("ws://127.0.0.1:9115");
            // The secure client takes the program's certificate once this machine trusts it, and only
            // for the host it names.
            var certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "localhost.pfx"), ConfigurationManager.AppSettings["WebsockSharpSecureWebsocketServerCertificatePassword"]);
            // Writes the certificate from the .pfx as a PEM file, so cert-sync can add it to this
            // user's trust store before the secure clients connect.
            var pem = Path.GetTempFileName();
            File.WriteAllText(pem, "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(certificate.RawData) + "\n-----END CERTIFICATE-----\n");
            DocumentRenderingTests.Run("cert-sync", "--quiet --user " + pem);
            var misnamed = new SecureWebSocketSharpClient("wss://127.0.0.1:9114");
            misnamed.ConnectAsync().Wait();
            Assert.False(misnamed.IsAlive);
            var secure = new SecureWebSocketSharpClient("wss://localhost:9114");
            var plain = new WebSocketSharpClient("ws://127.0.0.1:9113");
            var fromSettings = new WebSocketSharpClient();
            insecure.ConnectAsync().Wait();
            secure.ConnectAsync().Wait();
            plain.ConnectAsync().Wait();
            fromSettings.ConnectAsync().Wait();
            insecure.Send("");
            secure.Send("");
            plain.Send("");
            fromSettings.Send("{\"orderType\":\"GET_Printers\"}");
            WaitFor(() => LoggingTests.ReadLog("Info", logged).Contains(DataConversion.ByteArrayToHexString(Encoding.UTF8.GetBytes("获取打印机成功"))));
            WaitFor(() => LoggingTests.ReadLog("Info", logged).Contains("Received :Telegram Is Null Or Empty"));
            // The first form has exactly the hex followed by a space. The second requires more hex
            // bytes after it, so both raw-data forms must turn up.
            WaitFor(() => LoggingTests.ReadLog("Info", logged).Contains("Received RawData:" + nullOrEmpty + " "));
            WaitFor(() => Regex.IsMatch(LoggingTests.ReadLog("Info", logged), "Received RawData:" + nullOrEmpty + "[0-9A-F]+ "));
            insecure.CloseAsync().Wait();
            secure.CloseAsync().Wait();
            plain.CloseAsync().Wait();
            fromSettings.CloseAsync().Wait();

            // The values endpoint must return the app version as a quoted string.
            Assert.Contains("\"" + AppManagementInfo.GetAppVersion + "\"", new HttpClient().GetStringAsync("http://localhost:9112/api/values").Result);
            new WebApiOwinHost().RunClientPostAsync().Wait();
            Assert.Contains("Result: Name: Sample Tester Age: 100", LoggingTests.ReadLog("Info", logged));
        }
    }
}
