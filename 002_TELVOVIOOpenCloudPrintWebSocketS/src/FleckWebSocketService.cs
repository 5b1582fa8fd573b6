/*
 * Sends reply text over WebSocket sessions kept in two static session dictionaries, either to the
 * one session whose id matches or to every session in both. Each send runs on a thread-pool task,
 * and the optional callback runs on that task after the loop. A dictionary that is null is
 * skipped.
 */
namespace TELVOVIO.OpenCloudPrint.WebSocketSharp
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Reflection;
    using System.IO;
    using System.Threading.Tasks;
    using global::WebSocketSharp.Server;
    using TELVOVIO.OpenCloudPrint.Interfaces;
    using TELVOVIO.OpenCloudPrint.Interfaces.WebSocket;
    using TELVOVIO.OpenCloudPrint.Logging.Log4Net;

    /// <summary>
    /// The program's Fleck service: replies go to the sessions of the insecure servers
    /// (WebSocketSharpServer and InSecureWebSocketSharpServer), found by their session id.
    /// </summary>
    public class FleckWebSocketService : IFleckWebSocketService
    {
        /// <summary>
        /// Static, so it is built on first use of the class; it reads Config\log4net.config under
        /// the program folder and sets the appName property.
        /// </summary>
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), AppDescriptor.AppName);
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Because of the arrow, each read builds a new array from the dictionary fields as they
        /// stand now, so either entry can be null and is checked below.
        /// </summary>
        private static ConcurrentDictionary<string, IWebSocketSession>[] SessionDicts => new[] { WebSocketSharpServer.WebSocketSessionDict, InSecureWebSocketSharpServer.WebSocketSessionDict };

        public Task SendReponse(string clientId, string response, Action action = null)
        {
            return Task.Factory.StartNew(() =>
            {
                foreach (var dict in SessionDicts)
                {
                    // The clientId null check comes first because ConcurrentDictionary.TryGetValue
                    // throws on a null key. If the same id is in both dictionaries, that client
                    // gets the reply twice.
                    if (dict != null && clientId != null && dict.TryGetValue(clientId, out var session))
                    {
                        session.Context.WebSocket.Send(response);
                        logger.Info($"Send Reponse to {clientId} : {response}");
                    }
                }
                // Runs whether or not any session matched. If Send throws, the task faults and the
                // callback is not run.
                action?.Invoke();
            });
        }

        public Task SendReponse(string response, Action action = null)
        {
            return Task.Factory.StartNew(() =>
            {
                // ConcurrentDictionary.Values returns a snapshot, so sessions added during the
                // broadcast do not get this message.
                foreach (var session in SessionDicts.Where(d => d != null).SelectMany(d => d.Values))
                {
                    session.Context.WebSocket.Send(response);
                }
                action?.Invoke();
            });
        }
    }
}
