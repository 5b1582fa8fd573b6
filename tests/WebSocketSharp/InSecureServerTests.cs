/*
 * Checks that the plain WebSocket server and client pass telegrams and replies both ways. The test
 * swaps the global PrintContainer for one holding only a queue-backed print service, connects a
 * client to a server on port 19115 and sends a telegram. It then expects the telegram in the queue
 * with the sender's client id, and uses that id to send a reply. Receipt of the reply and of the
 * answer to an empty telegram is confirmed through new Info log lines. The original container is
 * restored afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using TELVOVIO.OpenCloudPrint.Interfaces.Print;
using TELVOVIO.OpenCloudPrint.IOC;
using TELVOVIO.OpenCloudPrint.Model;
using TELVOVIO.OpenCloudPrint.Tests.Common;
using TELVOVIO.OpenCloudPrint.WebSocketSharp;
using Xunit;

namespace TELVOVIO.OpenCloudPrint.Tests.WebSocketSharp
{
    public class InSecureServerTests
    {
        /// <summary>
        /// Nothing drains this queue, because start, stop and the status query do nothing, so the
        /// test can dequeue telegrams itself.
        /// </summary>
        private class QueueOnly : IPrintWrapperService
        {
            public ConcurrentQueue<TelegramContext> PrintQueue { get; set; } = new ConcurrentQueue<TelegramContext>();
            public string PrinterName { get; set; }
            public Task StartAsync() => Task.CompletedTask;
            public Task StopAsync() => Task.CompletedTask;
            public void TryGetPrinterStatus(string printer, string document, string clientId, string reponse) { }
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart, then asserts once more, so a condition still false
        /// after about ten seconds fails the test.
        /// </summary>
        internal static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void TelegramsReachThePrintQueueAndRepliesReachTheClient()
        {
            var saved = PrintContainer.Container;
            var queue = new QueueOnly();
            var builder = new ContainerBuilder();
            builder.RegisterInstance(queue).As<IPrintWrapperService>();
            PrintContainer.Container = builder.Build();
            // The current Info log length is passed to later reads, so only entries written during
            // this test can satisfy the checks.
            var logged = LoggingTests.ReadLog("Info").Length;
            var server = new InSecureWebSocketSharpServer("ws://127.0.0.1:19115");
            var client = new InSecureWebSocketSharpClient("ws://127.0.0.1:19115");
            try
            {
                server.StartAsync().Wait();
                client.ConnectAsync().Wait();
                Assert.True(client.IsAlive);

                client.Send("{\"orderType\":\"GET_Version\"}");
                WaitFor(() => !queue.PrintQueue.IsEmpty);
                queue.PrintQueue.TryDequeue(out var context);
                Assert.Equal("{\"orderType\":\"GET_Version\"}", context.Telegram);

                var marker = Guid.NewGuid().ToString("N");
                server.Send(context.ClientId, "reply " + marker, null).Wait();
                client.Send("");
                WaitFor(() => LoggingTests.ReadLog("Info", logged).Contains("Received :reply " + marker));
                // An empty telegram must be answered with "Telegram Is Null Or Empty" and, as the
                // next assertion checks, must not reach the print queue.
                WaitFor(() => LoggingTests.ReadLog("Info", logged).Contains("Received :Telegram Is Null Or Empty"));
                Assert.True(queue.PrintQueue.IsEmpty);
            }
            finally
            {
                client.CloseAsync().Wait();
                server.StopAsync().Wait();
                // Restores the saved container so tests run later get the real services back.
                PrintContainer.Container = saved;
            }
        }
    }
}
