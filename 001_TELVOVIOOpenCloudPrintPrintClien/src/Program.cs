/*
 * Starts the print service before the window and stops it after the window closes, with the static
 * fields carrying the servers, host and queues from Start to Stop, so Stop works only after Start
 * has finished. Start blocks on each async step, so a failed step throws before the window
 * appears. The installed printer list feeds both the cached settings and one named print queue per
 * printer, and settings are cached before the element renderers load. Each Autofac container is
 * built separately and assigned to the Container property of its holder class.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.Caching;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autofac;
using MediatR;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Common.Utilities;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Interfaces.Print;
using TELVOVIO.OpenCloudPrint.Interfaces.WebSocket;
using TELVOVIO.OpenCloudPrint.IOC;
using TELVOVIO.OpenCloudPrint.Mediator;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;
using TELVOVIO.OpenCloudPrint.PrintClient.UI;
using TELVOVIO.OpenCloudPrint.WebSocketSharp;

namespace TELVOVIO.OpenCloudPrint.PrintClient
{
    /// <summary>
    /// The program's start: settings into the caches, the element renderers, the containers and print
    /// queues, the WebSocket servers, the HTTP host, then the main window; closing the window stops
    /// the servers and the queues.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Settings the code reads from CachUtile.
        /// </summary>
        private static readonly string[] CacheSettings = { "disableWSS", "getPrinterStatus", "queueSize", "picRatio", "picData" };

        /// <summary>
        /// Printer settings the renderers read from MemoryCacheUtil as "{printer}-{name}".
        /// </summary>
        private static readonly string[] PrinterSettingNames = { "DisableAutoPaperSize", "OffsetTop", "OffsetLeft", "LogoTop", "LogoBottom", "LogoGray", "IsScale", "ScalePercent", "WaterOpacity" };

        /// <summary>
        /// Set in Start and used again in Stop; the secure server is the same object registered in
        /// its container, and it is started and stopped here.
        /// </summary>
        private static ISecureWebSocketSharpServer secureServer;
        private static IWebSocketSharpServer webSocketSharpServer;
        private static IInSecureWebSocketSharpServer inSecureServer;
        private static IWebApiOwinHost webApiOwinHost;

        /// <summary>
        /// The print queues: the unnamed one and one per installed printer.
        /// </summary>
        private static List<IPrintWrapperService> printQueues;

        /// <summary>
        /// Windows Forms needs the main thread in a single-threaded apartment for its dialogs and
        /// other COM-based features.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Start();
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
            Stop();
        }

        public static void Start()
        {
            var printers = PrintNames.GetLocalPrinter();
            LoadSettings(printers);
            GraphicsElementLocator.LoadGraphicsElementAsync().Wait();

            secureServer = new SecureWebSocketSharpServer();
            WebSocketSharpSecureServerContainer.Container = Build(b => b.RegisterInstance(secureServer).As<ISecureWebSocketSharpServer>());
            FleckContainer.Container = Build(b => b.RegisterType<FleckWebSocketService>().As<IFleckWebSocketService>().SingleInstance());
            MediatorContainer.MediatRContainer.Container = Build(b =>
            {
                b.RegisterType<MediatR.Mediator>().As<IMediator>().SingleInstance();
                b.RegisterType<PrintJobNotificationHandler>().As<INotificationHandler<PrintJobNotification>>();
                // MediatR resolves its handlers through this delegate; it captures the resolved
                // IComponentContext rather than the registration context, which Autofac allows
                // only during the call.
                b.Register<ServiceFactory>(context =>
                {
                    var c = context.Resolve<IComponentContext>();
                    return t => c.Resolve(t);
                });
            });
            // The unnamed queue is the default IPrintWrapperService, and each printer's queue is
            // resolvable by its name; a printer listed twice gets two started queues, and Autofac
            // resolves the one registered last.
            var unnamed = new PrintWrapperServiceNew(PrintNames.DefaultPrinter);
            printQueues = new List<IPrintWrapperService> { unnamed };
            PrintContainer.Container = Build(b =>
            {
                foreach (var printer in printers)
                {
                    var queue = new PrintWrapperServiceNew(printer);
                    printQueues.Add(queue);
                    b.RegisterInstance(queue).Named<IPrintWrapperService>(printer);
                }
                b.RegisterInstance(unnamed).As<IPrintWrapperService>();
            });
            printQueues.ForEach(q => q.StartAsync());

            webSocketSharpServer = new WebSocketSharpServer();
            inSecureServer = new InSecureWebSocketSharpServer();
            // Task.WaitAll throws an AggregateException if any server fails to start, and the HTTP
            // host then never starts.
            Task.WaitAll(webSocketSharpServer.StartAsync(), inSecureServer.StartAsync(), secureServer.StartAsync());
            webApiOwinHost = new WebApiOwinHost();
            webApiOwinHost.StartOwinHostAsync().Wait();
        }

        public static void Stop()
        {
            // The HTTP host goes first, then the WebSocket servers, and the print queues last;
            // every step waits for completion.
            webApiOwinHost.StopOwinHostAsync().Wait();
            secureServer.Stop();
            Task.WaitAll(webSocketSharpServer.StopAsync(), inSecureServer.StopAsync());
            Task.WaitAll(printQueues.Select(q => q.StopAsync()).ToArray());
        }

        /// <summary>
        /// The installed printers and the settings into the caches, kept without expiry.
        /// </summary>
        private static void LoadSettings(List<string> printers)
        {
            var settings = ConfigurationManager.AppSettings;
            CachUtile.AddDic(CommonFileds.PRINTERS, string.Join(",", printers));
            // Only keys present in the configuration are cached; absent ones stay out of the cache
            // rather than being set to null.
            foreach (var key in CacheSettings.Where(k => settings[k] != null))
            {
                MemoryCache.Default.Set(key, settings[key], ObjectCache.InfiniteAbsoluteExpiration);
            }
            foreach (var printer in printers)
            {
                foreach (var name in PrinterSettingNames)
                {
                    // Lookup goes from the printer's own key to the shared key to 0: for printer
                    // P1 with only OffsetTop=5 configured, P1-OffsetTop is cached as 5.
                    // Convert.ToInt32 throws on a value that is not an integer, which stops Start.
                    MemoryCacheUtil<int>.Set($"{printer}-{name}", Convert.ToInt32(settings[$"{printer}-{name}"] ?? settings[name] ?? "0"));
                }
            }
        }

        private static IContainer Build(Action<ContainerBuilder> register)
        {
            var builder = new ContainerBuilder();
            register(builder);
            return builder.Build();
        }
    }
}
