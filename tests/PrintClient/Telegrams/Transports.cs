using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using WebSocket = WebSocketSharp.WebSocket;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient.Telegrams
{
    /// <summary>
    /// Telegrams sent to the started program: over HTTP, and over its WebSocket servers by a client
    /// that keeps what it receives.
    /// </summary>
    internal sealed class Transports : IDisposable
    {
        /// <summary>
        /// ws /print, ws /Print and wss /Print.
        /// </summary>
        public static readonly string[] Servers = { "ws://127.0.0.1:9113/print", "ws://127.0.0.1:9115/Print", "wss://127.0.0.1:9114/Print" };

        private readonly WebSocket socket;
        private readonly BlockingCollection<string> received = new BlockingCollection<string>();

        public Transports(string server)
        {
            Started.Ensure();
            socket = new WebSocket(server);
            if (server.StartsWith("wss"))
            {
                socket.SslConfiguration.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            }
            socket.OnMessage += (sender, e) => received.Add(e.Data);
            socket.Connect();
        }

        /// <summary>
        /// The answer of api/{controller} to the telegram posted as JSON.
        /// </summary>
        public static JObject Http(object telegram, string controller = "print")
        {
            Started.Ensure();
            var body = new StringContent(JsonConvert.SerializeObject(telegram), Encoding.UTF8, "application/json");
            return JObject.Parse(new HttpClient().PostAsync("http://localhost:9112/api/" + controller, body).Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Sends the telegram (a string as it is) and gives the next message received.
        /// </summary>
        public string Send(object telegram)
        {
            socket.Send(telegram as string ?? JsonConvert.SerializeObject(telegram));
            return Next();
        }

        public JObject Reply(object telegram)
        {
            return JObject.Parse(Send(telegram));
        }

        public string Next()
        {
            string message;
            Assert.True(received.TryTake(out message, TimeSpan.FromSeconds(60)), "no message");
            return message;
        }

        public void Dispose()
        {
            socket.Close();
        }
    }
}
