/*
 * Server contract with start and stop as tasks, each optionally with a callback; it has no Send,
 * unlike the other two.
 */
using System;
using System.Threading.Tasks;

namespace TELVOVIO.OpenCloudPrint.Interfaces
{
    public interface IWebSocketSharpServer
    {
        bool? IsListening { get; }

        Task StartAsync();

        Task StopAsync();

        Task StartAsync(Action action);

        Task StopAsync(Action action);
    }
}
