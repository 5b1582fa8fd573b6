using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    public static class PrinterUtil
    {
        private static readonly ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\log4net.config"), AppDescriptor.AppName);
        private static readonly ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The printer to print on: the given one when it is among the installed printers (the
        /// list Program caches under CommonFileds.PRINTERS), else the default printer.
        /// </summary>
        public static string CheckPrinter(string printerName)
        {
            if (!string.IsNullOrEmpty(printerName) && CachUtile.GetDic(CommonFileds.PRINTERS).Split(',').Contains(printerName))
            {
                return printerName;
            }
            logger.Info("Appoint [" + printerName + "] not exist，use default printer [" + PrintNames.DefaultPrinter + "] ");
            return PrintNames.DefaultPrinter;
        }
    }
}
