/*
 * Accepts a print telegram over HTTP and hands it to a per-printer queue instead of printing
 * inline. The printer name picks a named IPrintWrapperService from the Autofac PrintContainer. The
 * telegram is re-serialized to JSON, wrapped in a TelegramContext with a new client id, and
 * enqueued on that service's PrintQueue for the service to drain. The reply only says whether the
 * job was queued, not whether it printed.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using TELVOVIO.OpenCloudPrint.IOC;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using Newtonsoft.Json;
using Autofac;
using System.Drawing.Printing;
using System.Linq;
using TELVOVIO.OpenCloudPrint.Common.Utilities;
using TELVOVIO.OpenCloudPrint.Model;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print;
using Newtonsoft.Json.Linq;
using MediatR;
using TELVOVIO.OpenCloudPrint.Mediator;
using TELVOVIO.OpenCloudPrint.DataAccess;
using TELVOVIO.OpenCloudPrint.DataAccess.Entities;
using TELVOVIO.OpenCloudPrint.Model.DataAccess;
using System.Management;
using System.Printing;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.handlers;
using TELVOVIO.OpenCloudPrint.PrintClient.Common.Utilities;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Interfaces.Print;

namespace TELVOVIO.OpenCloudPrint.PrintClient
{
    /// <summary>
    /// 直印服务入口
    /// </summary>
    [ExceptionHandling]
    public class FastPrintController : ApiController
    {
        private static ILogFactory log4NetFactory = new Log4NetFactory("Config\\log4net.config", AppDescriptor.AppName);
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
   
        public PrintResponse Post(OpenCloudTelegramEntity telegramEntity)
        {
            // A null body returns a failure with code 2, and its Key is then always null.
            if (telegramEntity == null)
            {
                return new PrintResponse()
                {
                    Code = "2",
                    Key = telegramEntity?.Key,
                    Success = "false",
                    Message = "Telegram null",
                    Status = "Failed",
                    Content = string.Empty
                };
            }

            // An empty PrintName falls back to the system default printer, read from the
            // PrinterSettings of a fresh PrintDocument.
            string printNmae = string.IsNullOrEmpty(telegramEntity.Parameters.PrintName) ? new PrintDocument().PrinterSettings.PrinterName : telegramEntity.Parameters.PrintName;
            var printService = PrintContainer.Container.ResolveNamed<IPrintWrapperService>(printNmae);
            if (printService != null)
            {
                // The queue limit comes from the cache, and a limit of 0 or below rejects every
                // request as full. The test is Count <= limit, so with a limit of 10 a queue
                // already holding 10 items still accepts an 11th.
                int queueSize = Convert.ToInt32(CachUtile.GetValue("queueSize"));
                if (queueSize > 0 && printService.PrintQueue.Count <= queueSize)
                {
                    var context = new TelegramContext()
                    {
                        ClientId = Guid.NewGuid().ToString(),
                        Telegram = JsonConvert.SerializeObject(telegramEntity)
                    };
                    printService.PrintQueue.Enqueue(context);
                }
                else
                {
                    return new PrintResponse()
                    {
                        Code = "2",
                        Key = telegramEntity.Key,
                        Success = "false",
                        Message = "Print queue full",
                        Status = "Failed",
                        Content = string.Empty
                    };
                }
            }
            // Reached after enqueuing, and also when printService is null. Both cases reply with
            // success "true" and code "2".
            return new PrintResponse()
            {
                Code = "2",
                Key = telegramEntity.Key,
                Success = "true",
                Message = "PrintJob Excuted",
                Status = "Success",
                Content = string.Empty
            };
        }
    }
}
