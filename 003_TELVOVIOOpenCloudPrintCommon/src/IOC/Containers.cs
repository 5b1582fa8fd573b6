using Autofac;

namespace TELVOVIO.OpenCloudPrint.IOC
{
    /// <summary>
    /// The print queues: one IPrintWrapperService per printer, named by it, and one unnamed.
    /// </summary>
    public static class PrintContainer
    {
        public static IContainer Container { get; set; }
    }

    /// <summary>
    /// Holds the IFleckWebSocketService that replies to the insecure WebSocket clients.
    /// </summary>
    public static class FleckContainer
    {
        public static IContainer Container { get; set; }
    }

    /// <summary>
    /// Holds the single ISecureWebSocketSharpServer.
    /// </summary>
    public static class WebSocketSharpSecureServerContainer
    {
        public static IContainer Container { get; set; }
    }

    public static class MediatorContainer
    {
        /// <summary>
        /// Holds MediatR's IMediator and the notification handlers.
        /// </summary>
        public static class MediatRContainer
        {
            public static IContainer Container { get; set; }
        }
    }
}
