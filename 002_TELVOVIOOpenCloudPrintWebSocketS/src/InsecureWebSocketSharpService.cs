/*
 * Handles each connection on the plain server's print path. It registers the session in the
 * server's shared dictionary on open, removes it on close, and turns each incoming message into a
 * print job. A message body is read as text or decoded from UTF-8 bytes. An empty body is answered
 * with an error reply; any other body is queued on the print wrapper service resolved from the
 * container, tagged with the session ID that the server's Send uses to route replies.
 */
namespace TELVOVIO.OpenCloudPrint.WebSocketSharp
{
    using Autofac;
    using TELVOVIO.OpenCloudPrint.Interfaces;
    using TELVOVIO.OpenCloudPrint.Interfaces.Print;
    using TELVOVIO.OpenCloudPrint.IOC;
    using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
    using TELVOVIO.OpenCloudPrint.Model;
    using System;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using global::WebSocketSharp;
    using global::WebSocketSharp.Server;
    using ErrorEventArgs = global::WebSocketSharp.ErrorEventArgs;

    public class InsecureWebSocketSharpService : WebSocketBehavior
    {
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), AppDescriptor.AppName);
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// websocket-sharp creates one behavior per connection, so ID is this connection's session
        /// ID.
        /// </summary>
        protected override void OnOpen()
        {
            this.Sessions.TryGetSession(this.ID, out var session);

            // AddOrUpdate replaces any entry already stored under this ID instead of failing.
            InSecureWebSocketSharpServer.WebSocketSessionDict.AddOrUpdate(this.ID, session, (oldKey, oldValue) => session);

            logger.Info($"{MethodBase.GetCurrentMethod().DeclaringType.Name} Client:{this.ID}  => {this.Context?.UserEndPoint.Address}:{this.Context?.UserEndPoint.Port} connected");
        }

        protected override void OnClose(CloseEventArgs e)
        {
            this.Sessions.TryGetSession(this.ID, out var session);

            // Once the entry is removed, the server's Send for this ID finds nothing and sends no
            // reply.
            InSecureWebSocketSharpServer.WebSocketSessionDict.TryRemove(this.ID, out session);

            logger.Warn($"{MethodBase.GetCurrentMethod().DeclaringType.Name} closed.");
        }

        protected override void OnError(ErrorEventArgs e)
        {
            logger.Error($"{MethodBase.GetCurrentMethod().DeclaringType.Name} Message:{e.Message}");
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            string telegram = string.Empty;

            if (e.IsBinary)
            {
                telegram = Encoding.UTF8.GetString(e.RawData);
            }

            if (e.IsText)
            {
                telegram = e.Data;
            }

            logger.Info($"Receive message from:{this.ID} => {this.Context?.UserEndPoint.Address}:{this.Context?.UserEndPoint.Port} => {telegram}");

            // For example, a zero-length binary frame decodes to an empty string, so it is
            // answered with this error text and not queued.
            if (string.IsNullOrEmpty(telegram))
            {
                var msg = "Telegram Is Null Or Empty";
                logger.Error(msg);

                this.Send(msg);
                return;
            }

            this.Sessions.TryGetSession(this.ID, out var session);

            // Resolves the unnamed registration, while the secure service resolves by printer
            // name; exceptions here are not caught in this method.
            var PrintWrapperService = PrintContainer.Container.Resolve<IPrintWrapperService>();

            if (PrintWrapperService != null)
            {

                // Only enqueues; this method does not wait for printing or send any reply.
                PrintWrapperService.PrintQueue.Enqueue(new TelegramContext { ClientId = this.ID, Telegram = telegram });
            }
        }
    }
}
