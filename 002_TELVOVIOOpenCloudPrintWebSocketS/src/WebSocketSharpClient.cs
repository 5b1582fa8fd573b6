/*
 * Wraps a websocket-sharp client socket that connects to a print websocket endpoint, logs its
 * events and sends byte or UTF-8 text payloads. Either constructor settles the host address and
 * then blocks until InitializeAsync has built a fresh socket at that address plus "/print" with
 * the four log handlers attached. No connection is made until ConnectAsync runs. Every send method
 * checks IsAlive first and drops the payload silently when the socket is missing or not open.
 * CloseAsync detaches the handlers, closes the socket and clears the field, after which sends and
 * ConnectAsync do nothing on this instance.
 */
using TELVOVIO.OpenCloudPrint.Common;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using WebSocketSharp;
using TELVOVIO.OpenCloudPrint.Model;

namespace TELVOVIO.OpenCloudPrint.WebSocketSharp
{
    public class WebSocketSharpClient: IWebSocketSharpClient
    {

        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), AppDescriptor.AppName);
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private WebSocket WebSocketClient;

        /// <summary>
        /// Null rather than false when no socket exists, for example after CloseAsync has cleared
        /// the field.
        /// </summary>
        public bool? IsAlive => WebSocketClient?.IsAlive;

        string HostAddress = string.Empty;


        public WebSocketSharpClient()
        {

            // A missing app setting falls back to the local default; an empty setting is kept as
            // is, unlike the string constructor.
            HostAddress = ConfigurationManager.AppSettings["WebsockSharpInSecureWebsocketServerAddress"] == null ? "ws://127.0.0.1:9115" : ConfigurationManager.AppSettings["WebsockSharpInSecureWebsocketServerAddress"];

            // Blocks the constructor until the socket object exists, so ConnectAsync can be called
            // right after construction.
            InitializeAsync().GetAwaiter().GetResult();
        }

        public WebSocketSharpClient(string hostAddress)
        {
            // Null or empty input falls back to the same local default address.
            HostAddress = string.IsNullOrEmpty(hostAddress) ? "ws://127.0.0.1:9115" : hostAddress;

            InitializeAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Initialize
        /// </summary>
        private Task InitializeAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                // Detaching the handlers before closing keeps the old socket's close and error
                // events out of this instance's log; the field is cleared inside the body, so it
                // runs at most once.
                while (WebSocketClient != null)
                {
                    WebSocketClient.OnOpen -= this.WebSocketClient_OnOpen;
                    WebSocketClient.OnClose -= this.WebSocketClient_OnClose;
                    WebSocketClient.OnMessage -= this.WebSocketClient_OnMessage;
                    WebSocketClient.OnError -= this.WebSocketClient_OnError;
                    WebSocketClient.Close();

                    WebSocketClient = null;
                }

                WebSocketClient = new WebSocket(HostAddress + "/print");
                this.WebSocketClient.Log.Level = LogLevel.Info;

                WebSocketClient.OnOpen += WebSocketClient_OnOpen;
                WebSocketClient.OnClose += WebSocketClient_OnClose;
                WebSocketClient.OnMessage += WebSocketClient_OnMessage;
                WebSocketClient.OnError += WebSocketClient_OnError;
            });
        }

        // OnError
        private void WebSocketClient_OnError(object sender, global::WebSocketSharp.ErrorEventArgs e)
        {
            logger.Error($"Message:{e.Message},Exception:{e.Exception} {DateTime.Now.ToString()}");
        }

        // OnMessage
        private void WebSocketClient_OnMessage(object sender, MessageEventArgs e)
        {
            // Logs the payload as hex, so text frames appear as their raw bytes too.
            logger.Info($"Received RawData:{DataConversion.ByteArrayToHexString(e.RawData)} {DateTime.Now.ToString()}");
        }

        // OnClose
        private void WebSocketClient_OnClose(object sender, CloseEventArgs e)
        {
            logger.Warn($"Code:{e.Code},Reason:{e.Reason},WasClean:{e.WasClean}");
        }

        // OnOpen
        private void WebSocketClient_OnOpen(object sender, EventArgs e)
        {
            logger.Info($"WebSocketClient Connect WebSocketServer Successfully.");
        }

        /// <summary>
        /// Connect
        /// </summary>
        public Task ConnectAsync()
        {
            return Task.Factory.StartNew(() => 
            {
                // Runs the connect on a pool thread so the caller can await it; with no socket
                // only the log line is written.
                WebSocketClient?.Connect();
                logger.Warn($"{MethodBase.GetCurrentMethod().DeclaringType.Name} Connect {HostAddress} {DateTime.Now}");
            });
        }

        /// <summary>
        /// Send
        /// </summary>
        public void Send(byte[] message)
        {
            // A send attempted while not connected is dropped with no log entry and no exception.
            if(WebSocketClient?.IsAlive == true)
            {
                WebSocketClient?.Send(message);
            }
        }

        /// <summary>
        /// Send
        /// </summary>
        public void Send(string message)
        {
            if(WebSocketClient?.IsAlive == true)
            {
                // The text goes out as UTF-8 bytes in a binary frame; the server decodes binary
                // frames back as UTF-8.
                WebSocketClient?.Send(System.Text.Encoding.UTF8.GetBytes(message));
            }
        }

        /// <summary>
        /// SendAsync
        /// </summary>
        public void SendAsync(byte[] message, Action<bool> action)
        {
            if(WebSocketClient?.IsAlive == true)
            {
                // When the socket is not alive the callback is never invoked, so a caller waiting
                // on it gets no signal at all.
                WebSocketClient?.SendAsync(message, action);
            }
        }

        /// <summary>
        /// SendAsync
        /// </summary>
        public void SendAsync(string message, Action<bool> action)
        {
            if(WebSocketClient?.IsAlive == true)
            {
                WebSocketClient?.SendAsync(System.Text.Encoding.UTF8.GetBytes(message), action);
            }
        }

        /// <summary>
        /// SendAsync
        /// </summary>
        public Task SendAsync(byte[] message)
        {
            // Wraps the blocking Send in a task; completion means the send returned or the payload
            // was skipped.
            return Task.Factory.StartNew(() => 
            {
                if(WebSocketClient?.IsAlive == true)
                {
                    WebSocketClient?.Send(message);
                }
            });
        }

        /// <summary>
        /// SendAsync
        /// </summary>
        public Task SendAsync(string message)
        {
            return Task.Factory.StartNew(() => 
            {
                if(WebSocketClient?.IsAlive == true)
                {
                    WebSocketClient?.Send(System.Text.Encoding.UTF8.GetBytes(message));
                }
            });
        }

        /// <summary>
        /// Close
        /// </summary>
        public Task CloseAsync()
        {
            return Task.Factory.StartNew(() => 
            {
                // Same teardown as in InitializeAsync; that method is private, so reconnecting
                // after this needs a new instance.
                while (WebSocketClient != null)
                {
                    WebSocketClient.OnOpen -= this.WebSocketClient_OnOpen;
                    WebSocketClient.OnClose -= this.WebSocketClient_OnClose;
                    WebSocketClient.OnMessage -= this.WebSocketClient_OnMessage;
                    WebSocketClient.OnError -= this.WebSocketClient_OnError;
                    WebSocketClient.Close();

                    WebSocketClient = null;
                }
            });

        }
    }
}
