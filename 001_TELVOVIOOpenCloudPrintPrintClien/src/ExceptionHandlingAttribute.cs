/*
 * Web API exception filter that writes the exception of each failing action to a log4net logger;
 * it does not set context.Response, so the framework's normal error reply still goes out.
 */
using System.Web.Http.Filters;
using System;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.Interfaces;
using System.Reflection;

namespace TELVOVIO.OpenCloudPrint.PrintClient
{
    /// <summary>
    /// 异常处理
    /// </summary>
    public class ExceptionHandlingAttribute : ExceptionFilterAttribute
    {
        /// <summary>
        /// The config path is anchored to the application base directory rather than the working
        /// directory.
        /// </summary>
        private static ILogFactory log4NetFactory = new Log4NetFactory(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), AppDescriptor.AppName);
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public override void OnException(HttpActionExecutedContext context)
        {
            logger.Error(context.Exception);
        }
    }
}
