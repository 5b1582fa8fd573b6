using System;
using System.Threading.Tasks;

namespace TELVOVIO.OpenCloudPrint.Interfaces.WebSocket
{
    /// <summary>
    /// Replies to WebSocket clients: to the connection with the given id, or to every connection.
    /// </summary>
    public interface IFleckWebSocketService
    {
        Task SendReponse(string clientId, string response, Action action = null);

        Task SendReponse(string response, Action action = null);
    }
}
