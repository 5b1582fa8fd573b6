/*
 * Hosts the plain websocket server that print clients connect to, and sends replies back to them
 * by session ID. Construction picks the listen address and blocks while InitializeAsync builds the
 * server and registers InsecureWebSocketSharpService on /Print and /print. The server stays
 * stopped until StartAsync. The static WebSocketSessionDict is shared with that service: the
 * service's OnOpen adds each session, its OnClose removes it, and Send looks sessions up there.
 * StopAsync stops and discards the server; after that StartAsync does nothing and IsListening
 * returns null.
 */
namespace TELVOVIO.OpenCloudPrint.WebSocketSharp
{
    using TELVOVIO.OpenCloudPrint.Interfaces;
    using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
    using System;
    using System.Collections.Concurrent;
    using System.Configuration;
    using System.IO;
    using System.Reflection;
    using System.Threading.Tasks;
    using global::WebSocketSharp;
    using global::WebSocketSharp.Server;

    public class InSecureWebSocketSharpServer : IInSecureWebSocketSharpServer
    {
        private WebSocketServer WebSocketServer;

        /// <summary>
        /// Keyed by websocket-sharp session ID; it is static so service instances can reach it
        /// without a reference to this object. The first constructor creates it and later
        /// constructors keep the existing one.
        /// </summary>
        public static ConcurrentDictionary<string, IWebSocketSession> WebSocketSessionDict;

        /// <summary>
        /// Null once StopAsync has discarded the server, and false while the server is built but
        /// not started.
        /// </summary>
        public bool? IsListening
        {
            get
            {
                return this.WebSocketServer?.IsListening;
            }
        }

        private string HostAddress = string.Empty;
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), AppDescriptor.AppName);
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public InSecureWebSocketSharpServer()
        {
            WebSocketSessionDict = WebSocketSessionDict ?? new ConcurrentDictionary<string, IWebSocketSession>();

            HostAddress = ConfigurationManager.AppSettings["WebsockSharpInSecureWebsocketServerHostAddress"] == null ? "ws://0.0.0.0:9115" : ConfigurationManager.AppSettings["WebsockSharpInSecureWebsocketServerHostAddress"];

            this.InitializeAsync().GetAwaiter().GetResult();
        }

        public InSecureWebSocketSharpServer(string hostAddress)
        {
            WebSocketSessionDict = WebSocketSessionDict ?? new ConcurrentDictionary<string, IWebSocketSession>();

            // A null or empty argument both take the default.
            HostAddress = string.IsNullOrEmpty(hostAddress) ? "ws://0.0.0.0:9115" : hostAddress;

            this.InitializeAsync().GetAwaiter().GetResult();
        }

        private Task InitializeAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                while (this.WebSocketServer != null)
                {
                    this.WebSocketServer.Stop();
                    this.WebSocketServer = null;
                }

                // With KeepClean false, websocket-sharp does not periodically sweep inactive
                // sessions.
                this.WebSocketServer = new WebSocketServer(this.HostAddress)
                {
                    KeepClean = false,
                };

                this.WebSocketServer.Log.Level = LogLevel.Info;

                // Both casings map to the same service type, so a client using either path reaches
                // it; the clients in this program use /Print.
                this.WebSocketServer.AddWebSocketService<InsecureWebSocketSharpService>("/Print");
                this.WebSocketServer.AddWebSocketService<InsecureWebSocketSharpService>("/print");
            });
        }

        public Task StartAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                this.WebSocketServer?.Start();

                // IsListening is logged after Start, so the line shows whether binding worked; if
                // Start throws, nothing is logged.
                logger.Warn($"{MethodBase.GetCurrentMethod().DeclaringType.Name} Listening: {this.HostAddress} {DateTime.Now} {this.WebSocketServer?.IsListening}");
            });
        }
        public Task StopAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                while (this.WebSocketServer != null)
                {
                    this.WebSocketServer?.Stop();
                    this.WebSocketServer = null;
                }
            });
        }

        /// <summary>
        /// The callback runs only if Start returns without throwing.
        /// </summary>
        public Task StartAsync(Action action)
        {
            return Task.Factory.StartNew(() =>
            {
                this.WebSocketServer?.Start();

                action.Invoke();
            });
        }

        /// <summary>
        /// The callback runs after the server is discarded, including when it was already null.
        /// </summary>
        public Task StopAsync(Action action)
        {
            return Task.Factory.StartNew(() =>
            {
                while (this.WebSocketServer != null)
                {
                    this.WebSocketServer?.Stop();
                    this.WebSocketServer = null;
                }

                action.Invoke();
            });
        }
        /// <summary>
        /// An unknown or already closed session ID sends nothing, but the callback still runs, so
        /// its call does not show that the reply went out. The string goes out as a text frame.
        /// </summary>
        public async Task Send(string sessionId, string reponse, Action action)
        {
            await Task.Factory.StartNew(() =>
            {
                if (WebSocketSessionDict.TryGetValue(sessionId, out var session))
                {
                    session.Context.WebSocket.Send(reponse);
                    logger.Info($"Send Reponse to {sessionId} : {reponse}");
                }

                action?.Invoke();
            });
        }
    }
}
