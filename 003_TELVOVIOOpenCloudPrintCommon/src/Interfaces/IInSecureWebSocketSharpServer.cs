/*
 * Contract for a server that starts and stops as tasks, optionally with a callback, and sends a
 * text reply to one session by id.
 */
using System;
using System.Threading.Tasks;

namespace TELVOVIO.OpenCloudPrint.Interfaces
{
    public interface IInSecureWebSocketSharpServer
    {
        bool? IsListening { get; }

        Task StartAsync();

        Task StopAsync();

        Task StartAsync(Action action);

        Task StopAsync(Action action);

        Task Send(string sessionId, string reponse, Action action = null);
    }
}
