/*
 * Has the same shape as the other client contracts, except that IsAlive is a nullable bool:
 * connect, close, and text or byte sends in blocking, callback and task forms.
 */
using System;
using System.Threading.Tasks;

namespace TELVOVIO.OpenCloudPrint.Interfaces
{
    public interface IWebSocketSharpClient
    {
        bool? IsAlive { get; }

        Task ConnectAsync();

        void Send(byte[] message);

        void Send(string message);

        void SendAsync(byte[] message, Action<bool> action);

        void SendAsync(string message, Action<bool> action);

        Task SendAsync(byte[] message);

        Task SendAsync(string message);

        Task CloseAsync();
    }
}
