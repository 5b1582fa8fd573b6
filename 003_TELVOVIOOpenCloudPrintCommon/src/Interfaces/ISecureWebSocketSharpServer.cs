using System;
using System.Threading.Tasks;

namespace TELVOVIO.OpenCloudPrint.Interfaces
{
    /// <summary>
    /// The wss server; Send replies to the connection with the given session id.
    /// </summary>
    public interface ISecureWebSocketSharpServer
    {
        bool? IsListening { get; }

        Task StartAsync();

        void Stop();

        Task StartAsync(Action action);

        Task StopAsync(Action action);

        Task Send(string sessionId, string reponse, Action action = null);
    }
}
