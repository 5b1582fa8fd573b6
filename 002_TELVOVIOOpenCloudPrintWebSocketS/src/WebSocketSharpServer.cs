/*
 * Hosts a websocket-sharp server and turns each incoming message into a print job on a shared
 * queue. Construction settles the listen address and blocks until a server object exists with
 * WebSocketSharpService registered under "/print" and "/Print". StartAsync then begins listening,
 * and StopAsync stops the server and clears the field. The library runs WebSocketSharpService per
 * session: on open it records the session in the static WebSocketSessionDict under its ID, and on
 * close it removes it. Each non-empty message is wrapped in a TelegramContext carrying that ID and
 * enqueued on the IPrintWrapperService resolved from the container, while empty messages get an
 * error text sent back.
 */
using Autofac;
using TELVOVIO.OpenCloudPrint.Common;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Interfaces.Print;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.Model;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using WebSocketSharp;
using WebSocketSharp.Server;
using TELVOVIO.OpenCloudPrint.IOC;


namespace TELVOVIO.OpenCloudPrint.WebSocketSharp
{
    /// <summary>
    /// WebSocketSharpServer
    /// </summary>
    public class WebSocketSharpServer: IWebSocketSharpServer
    {

        /// <summary>
        /// log4NetFactory
        /// </summary>
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), AppDescriptor.AppName);
        /// <summary>
        /// logger
        /// </summary>
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// WebSocketServer
        /// </summary>
        private WebSocketServer WebSocketServer;

        /// <summary>
        /// WebSocketSessionDict
        /// </summary>
        public static ConcurrentDictionary<string, IWebSocketSession> WebSocketSessionDict;

        /// <summary>
        /// IsListening
        /// </summary>
        public bool? IsListening => WebSocketServer?.IsListening;

        /// <summary>
        /// HostAddress
        /// </summary>
        string HostAddress = string.Empty;

        /// <summary>
        /// WebSocketSharpServer
        /// </summary>
        public WebSocketSharpServer()
        {
            // The dictionary is static and shared by every server instance and every session
            // handler; it is only created while still null, so entries survive building a second
            // server.
            WebSocketSessionDict = WebSocketSessionDict ?? new ConcurrentDictionary<string, IWebSocketSession>();

            // A missing setting falls back to listening on all interfaces at port 9113; an empty
            // setting is kept as is.
            HostAddress = ConfigurationManager.AppSettings["InSecureWebsockSharpWebsocketServerHostAddress"] == null ? "ws://0.0.0.0:9113" : ConfigurationManager.AppSettings["InSecureWebsockSharpWebsocketServerHostAddress"];

            // Blocks until the server object exists, so StartAsync can follow directly after
            // construction.
            InitializeAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// WebSocketSharpServer
        /// </summary>
        public WebSocketSharpServer(string hostAddress)
        {
            WebSocketSessionDict = WebSocketSessionDict ?? new ConcurrentDictionary<string, IWebSocketSession>();

            // Null or empty input selects the same all-interfaces default.
            HostAddress = string.IsNullOrEmpty(hostAddress) ? "ws://0.0.0.0:9113" : hostAddress;

            InitializeAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Initialize
        /// </summary>
        private Task InitializeAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                // Stops and discards any previous server; clearing the field ends the loop after
                // one pass.
                while (WebSocketServer != null)
                {
                    WebSocketServer.Stop();
                    WebSocketServer = null;
                }

                // KeepClean = false turns off the library's periodic removal of inactive sessions,
                // so idle clients remain in the session list.
                WebSocketServer = new WebSocketServer(HostAddress)
                {
                    KeepClean = false
                };
                WebSocketServer.Log.Level = LogLevel.Info;

                // Both spellings are registered so clients using either path reach the same
                // behaviour; the client socket in this document connects to "/print".
                WebSocketServer.AddWebSocketService<WebSocketSharpService>("/print");
                WebSocketServer.AddWebSocketService<WebSocketSharpService>("/Print");
            });
        }

        /// <summary>
        /// StartAsync
        /// </summary>
        public Task StartAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                // Does nothing once StopAsync has cleared the server, and InitializeAsync is
                // private, so restarting needs a new instance; the log line is written either way.
                WebSocketServer?.Start();
                logger.Warn($"{MethodBase.GetCurrentMethod().DeclaringType.Name} Listening: {HostAddress} {DateTime.Now}");
            });
        }

        /// <summary>
        /// StopAsync
        /// </summary>
        public Task StopAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                // Stopping and clearing the field means a later StartAsync on this instance finds
                // no server.
                while (WebSocketServer != null)
                {
                    WebSocketServer?.Stop();
                    WebSocketServer = null;
                }
            });
        }

        /// <summary>
        /// StartAsync
        /// </summary>
        public Task StartAsync(Action action)
        {
            return Task.Factory.StartNew(() =>
            {
                WebSocketServer?.Start();
                // Runs only after Start returns, so if Start throws, the task faults and the
                // callback is skipped; with no server the callback still runs.
                action();
            });
        }

        /// <summary>
        /// StopAsync
        /// </summary>
        public Task StopAsync(Action action)
        {
            return Task.Factory.StartNew(() =>
            {
                while (WebSocketServer != null)
                {
                    WebSocketServer?.Stop();
                    WebSocketServer = null;
                }
                // The callback runs whether or not a server was present to stop.
                action();
            });
        }

    }

    /// <summary>
    /// WebSocketSharpService
    /// </summary>
    public class WebSocketSharpService: WebSocketBehavior
    {

        /// <summary>
        /// log4NetFactory
        /// </summary>
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), AppDescriptor.AppName);
        /// <summary>
        /// logger
        /// </summary>
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// OnOpen
        /// </summary>
        protected override void OnOpen()
        {
            // Fetches this behaviour's own session from the service's session manager by its ID;
            // if the lookup fails the value stored below is null.
            Sessions.TryGetSession(ID, out IWebSocketSession webSocketSession);
            // AddOrUpdate replaces any entry already held under the same ID with the current
            // session.
            WebSocketSharpServer.WebSocketSessionDict.AddOrUpdate(ID, webSocketSession, (oldKey, oldValue) => webSocketSession);
            logger.Info($"{MethodBase.GetCurrentMethod().DeclaringType.Name} Client:{ID}  => {Context?.UserEndPoint.Address}:{Context?.UserEndPoint.Port} connected.");
        }

        /// <summary>
        /// OnClose
        /// </summary>
        protected override void OnClose(CloseEventArgs e)
        {
            Sessions.TryGetSession(ID, out IWebSocketSession webSocketSession);
            // Removal is by ID alone; the session fetched above is overwritten by the out value
            // and not otherwise used.
            WebSocketSharpServer.WebSocketSessionDict.TryRemove(ID, out webSocketSession);
            logger.Warn("WebSocketSharpService closed connection");
        }

        /// <summary>
        /// OnError
        /// </summary>
        protected override void OnError(global::WebSocketSharp.ErrorEventArgs e)
        {
            logger.Error($"{MethodBase.GetCurrentMethod().DeclaringType.Name} Message:{e.Message},Exception:{e.Exception}");
        }

        /// <summary>
        /// OnMessage
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)
        {
            // Binary frames are decoded as UTF-8 and text frames taken as is; any other frame
            // leaves data empty and is treated as an empty message.
            string data = string.Empty;
            if (e.IsBinary)
            {
                data = Encoding.UTF8.GetString(e.RawData);
            }

            if (e.IsText)
            {
                data = e.Data;
            }

            logger.Info($"Receive message from:{ID} => {Context?.UserEndPoint.Address}:{Context?.UserEndPoint.Port} => {data} {DateTime.Now}");

            // Empty payloads are answered with an error text to the sending client only and are
            // never queued.
            if (string.IsNullOrEmpty(data))
            {
                string error = $"Telegram Is Null Or Empty {DateTime.Now}";
                logger.Error(error);
                Send(error);
            }
            else
            {
                Sessions.TryGetSession(ID, out IWebSocketSession webSocketSession);

                // The print service is resolved from the container on every message rather than
                // once per session.
                IPrintWrapperService printWrapperService = TELVOVIO.OpenCloudPrint.IOC.PrintContainer.Container.Resolve<IPrintWrapperService>();
                if (printWrapperService != null)
                {
                    // ClientId holds the session ID, the same key used in WebSocketSessionDict,
                    // which ties the queued job back to the session that sent it.
                    printWrapperService.PrintQueue.Enqueue(new TelegramContext() { ClientId=ID,Telegram= data });
                }
            }

        }

    }
}
