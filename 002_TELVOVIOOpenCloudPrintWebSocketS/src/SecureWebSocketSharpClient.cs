/*
 * Wraps one websocket-sharp client connection over TLS to a print server's /Print endpoint. A
 * constructor takes the address from its argument, from the app setting or from a local wss
 * default. It then blocks while InitializeAsync builds the socket, sets certificate validation and
 * attaches the logging handlers. Nothing connects until ConnectAsync is called. Every send method
 * returns early when the socket is missing and sends only while it is alive; otherwise the message
 * is dropped without error. CloseAsync detaches the handlers, then closes and discards the socket,
 * and this instance cannot reconnect afterwards.
 */
namespace TELVOVIO.OpenCloudPrint.WebSocketSharp
{
    using TELVOVIO.OpenCloudPrint.Common;
    using TELVOVIO.OpenCloudPrint.Interfaces;
    using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
    using System;
    using System.Configuration;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Threading.Tasks;
    using global::WebSocketSharp;
    using global::WebSocketSharp.Server;
    using ErrorEventArgs = global::WebSocketSharp.ErrorEventArgs;

    public class SecureWebSocketSharpClient : ISecureWebSocketSharpClient
    {
        /// <summary>
        /// Null after CloseAsync; each member checks it before use.
        /// </summary>
        private WebSocket WebSocketClient;

        /// <summary>
        /// Returns false rather than throwing once the socket has been discarded.
        /// </summary>
        public bool IsAlive
        {
            get
            {
                if (WebSocketClient == null)
                {
                    return false;
                }
                else
                {
                    return WebSocketClient.IsAlive;
                }
            }
        }

        private string HostAddress = string.Empty;

        /// <summary>
        /// Each class builds its own factory from Config\log4net.config under the base directory,
        /// tagged with the executable's name.
        /// </summary>
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), AppDescriptor.AppName);
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        public SecureWebSocketSharpClient()
        {
            // Only a missing setting falls back to the default; an empty setting is used as is,
            // whereas the string constructor treats empty the same as missing.
            HostAddress = ConfigurationManager.AppSettings["WebsockSharpSecureWebsocketServerAddress"] == null ? "wss://127.0.0.1:9114" : ConfigurationManager.AppSettings["WebsockSharpSecureWebsocketServerAddress"];

            // Blocks until the socket exists; GetResult rethrows any error raised while building
            // it from this constructor.
            this.InitializeAsync().GetAwaiter().GetResult();
        }

        public SecureWebSocketSharpClient(string hostAddress)
        {
            HostAddress = string.IsNullOrEmpty(hostAddress) ? "wss://127.0.0.1:9114" : hostAddress;

            this.InitializeAsync().GetAwaiter().GetResult();
        }

        private Task InitializeAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                // Tears down any previous socket first; detaching the handlers before Close keeps
                // the close from being logged.
                while (this.WebSocketClient != null)
                {
                    this.WebSocketClient.OnOpen -= this.WebSocketClient_OnOpen;
                    this.WebSocketClient.OnClose -= this.WebSocketClient_OnClose;
                    this.WebSocketClient.OnMessage -= this.WebSocketClient_OnMessage;
                    this.WebSocketClient.OnError -= this.WebSocketClient_OnError;

                    this.WebSocketClient.Close();
                    this.WebSocketClient = null;
                }

                this.WebSocketClient = new WebSocket(HostAddress + "/Print");

                // Accepts the server certificate only when the platform's checks report no SSL
                // policy errors; a certificate with any chain or name error makes the connection
                // fail.
                this.WebSocketClient.SslConfiguration.ServerCertificateValidationCallback =
                 (sender, certificate, chain, sslPolicyErrors) => {
                     return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                 };


                // Limits websocket-sharp's own internal logging to Info and above.
                this.WebSocketClient.Log.Level = LogLevel.Info;

                this.WebSocketClient.OnOpen += this.WebSocketClient_OnOpen;
                this.WebSocketClient.OnClose += this.WebSocketClient_OnClose;
                this.WebSocketClient.OnMessage += this.WebSocketClient_OnMessage;
                this.WebSocketClient.OnError += this.WebSocketClient_OnError;

            });
        }

        private void WebSocketClient_OnError(object sender, ErrorEventArgs e)
        {
            logger.Error($"Message:{e.Message},Exception:{e.Exception} {DateTime.Now.ToString()}");
        }

        private void WebSocketClient_OnMessage(object sender, MessageEventArgs e)
        {
            // RawData holds the payload bytes for text frames too, so every message is logged as
            // hex.
            logger.Info($"Received RawData:{DataConversion.ByteArrayToHexString(e.RawData)} {DateTime.Now.ToString()}");
        }

        private void WebSocketClient_OnClose(object sender, CloseEventArgs e)
        {
            // Logs the close code and reason, and whether the close handshake completed cleanly.
            logger.Warn($"Code:{e.Code},Reason:{e.Reason},WasClean:{e.WasClean}");
        }

        private void WebSocketClient_OnOpen(object sender, EventArgs e)
        {
            logger.Info($"WebSocketClient Connect WebSocketServer Successfully");
        }

        /// <summary>
        /// Connect runs synchronously on a pool thread; the OnOpen and OnError handlers report
        /// whether the TLS and websocket handshakes succeeded.
        /// </summary>
        public Task ConnectAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                this.WebSocketClient?.Connect();

                logger.Warn($"SecureWebSocketSharpClient Connect {HostAddress}");
            });
        }

        /// <summary>
        /// A null socket and a dead socket both drop the message silently.
        /// </summary>
        public void Send(byte[] message)
        {
            if (this.WebSocketClient == null)
            {
                return;
            }

            if (this.WebSocketClient.IsAlive)
            {
                this.WebSocketClient?.Send(message);
            }

        }

        /// <summary>
        /// The string is sent as UTF-8 bytes, so it arrives as a binary frame that the service
        /// decodes back into text.
        /// </summary>
        public void Send(string message)
        {
            if (this.WebSocketClient == null)
            {
                return;
            }

            if (this.WebSocketClient.IsAlive)
            {
                this.WebSocketClient?.Send(Encoding.UTF8.GetBytes(message));
            }

        }

        /// <summary>
        /// The completion callback is passed to websocket-sharp; it is never called when the
        /// message is dropped.
        /// </summary>
        public void SendAsync(byte[] message, Action<bool> action)
        {
            if (this.WebSocketClient == null)
            {
                return;
            }

            if (this.WebSocketClient.IsAlive)
            {
                this.WebSocketClient?.SendAsync(message, action);
            }

        }

        public void SendAsync(string message, Action<bool> action)
        {
            if (this.WebSocketClient == null)
            {
                return;
            }

            if (this.WebSocketClient.IsAlive)
            {
                this.WebSocketClient?.SendAsync(Encoding.UTF8.GetBytes(message), action);
            }

        }

        /// <summary>
        /// Runs the synchronous Send on a pool thread; the task completes normally even when the
        /// message was dropped.
        /// </summary>
        public Task SendAsync(byte[] message)
        {
            return Task.Factory.StartNew(() =>
            {
                if (this.WebSocketClient == null)
                {
                    return;
                }

                if (this.WebSocketClient.IsAlive)
                {
                    this.WebSocketClient?.Send(message);
                }
            });
        }

        public Task SendAsync(string message)
        {
            return Task.Factory.StartNew(() =>
            {
                if (this.WebSocketClient == null)
                {
                    return;
                }

                if (this.WebSocketClient.IsAlive)
                {
                    this.WebSocketClient?.Send(Encoding.UTF8.GetBytes(message));
                }
            });
        }

        /// <summary>
        /// Same teardown as InitializeAsync without rebuilding; afterwards IsAlive is false and
        /// ConnectAsync does nothing.
        /// </summary>
        public Task CloseAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                while (this.WebSocketClient != null)
                {
                    this.WebSocketClient.OnOpen -= this.WebSocketClient_OnOpen;
                    this.WebSocketClient.OnClose -= this.WebSocketClient_OnClose;
                    this.WebSocketClient.OnMessage -= this.WebSocketClient_OnMessage;
                    this.WebSocketClient.OnError -= this.WebSocketClient_OnError;

                    this.WebSocketClient.Close();
                    this.WebSocketClient = null;
                }
            });
        }

    }

}
