/*
 * Hosts the TLS websocket server for print clients and sends replies back to them by session ID.
 * Construction picks the listen address and blocks while InitializeAsync builds the server,
 * registers SecureWebSocketSharpService on /Print and /print, and loads the certificate from
 * Config\localhost.pfx with the password from app settings. SecureWebSocketSharpService adds and
 * removes sessions in the static WebSocketSessionDict, which Send reads. Stop only stops the
 * server, while StopAsync also discards it, so StartAsync does nothing afterwards.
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
    using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

    public class SecureWebSocketSharpServer : ISecureWebSocketSharpServer
    {
        private WebSocketServer WebSocketServer;

        /// <summary>
        /// Separate from the plain server's dictionary, so Send here reaches only sessions
        /// connected to this server.
        /// </summary>
        public static ConcurrentDictionary<string, IWebSocketSession> WebSocketSessionDict;

        /// <summary>
        /// Null after StopAsync and false after Stop or before any start.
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

        public SecureWebSocketSharpServer()
        {
            WebSocketSessionDict = WebSocketSessionDict ?? new ConcurrentDictionary<string, IWebSocketSession>();

            // Only a missing setting falls back to the default, which listens on all local IPv4
            // addresses at port 9114.
            HostAddress = ConfigurationManager.AppSettings["WebsockSharpSecureWebsocketServerHostAddress"] == null ? "wss://0.0.0.0:9114" : ConfigurationManager.AppSettings["WebsockSharpSecureWebsocketServerHostAddress"];

            this.InitializeAsync().GetAwaiter().GetResult();
        }

        public SecureWebSocketSharpServer(string hostAddress)
        {
            WebSocketSessionDict = WebSocketSessionDict ?? new ConcurrentDictionary<string, IWebSocketSession>();

            // A null or empty argument both take the default.
            HostAddress = string.IsNullOrEmpty(hostAddress) ? "wss://0.0.0.0:9114" : hostAddress;

            this.InitializeAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// The certificate is loaded last; a missing file or wrong password throws there, and the
        /// blocking constructor rethrows the error.
        /// </summary>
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
                // it.
                this.WebSocketServer.AddWebSocketService<SecureWebSocketSharpService>("/Print");
                this.WebSocketServer.AddWebSocketService<SecureWebSocketSharpService>("/print");

                //The file (.pfx) contains a private key.
                //If you would like to use the secure WebSocket connection,
                //please specify the valid file (.pfx) path and password associated with the file.

                this.WebSocketServer.SslConfiguration.ServerCertificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\localhost.pfx"), ConfigurationManager.AppSettings["WebsockSharpSecureWebsocketServerCertificatePassword"]);

            });
        }

        public Task StartAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                // Start failures are logged and swallowed, so the task completes normally either
                // way; IsListening shows whether the server is actually listening.
                try
                {
                    this.WebSocketServer?.Start();

                    logger.Warn($"{MethodBase.GetCurrentMethod().DeclaringType.Name} Listening: {this.HostAddress} {this.WebSocketServer?.IsListening}");
                }
                catch (Exception e)
                {

                    logger.Error(e);
                }



            });

        }

        /// <summary>
        /// Stops without discarding the server, so IsListening afterwards reports false rather than
        /// null.
        /// </summary>
        public void Stop()
        {
            this.WebSocketServer?.Stop();
        }

        /// <summary>
        /// Unlike StartAsync(), this does not catch errors; if Start throws, the callback is
        /// skipped and the task faults.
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
        /// An unknown or closed session ID sends nothing, but the callback still runs; a found
        /// session gets the string as a text frame.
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
