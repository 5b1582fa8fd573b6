using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// Ships print logs to the print-log gateway when the EnableSmartlog setting is "1".
    /// </summary>
    public class SmartlogService
    {
        private static readonly ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\log4net.config"), AppDescriptor.AppName);
        private static readonly ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Times a log is sent before it is given up.
        /// </summary>
        private const int Attempts = 3;

        /// <summary>
        /// Sends the log as it is now, in the background; the task ends with the gateway's answer,
        /// empty when the log was not sent. Never throws.
        /// </summary>
        public Task<string> SendLog(PrintLog log)
        {
            try
            {
                if (ConfigurationUtil.EnableSmartlog != "1" || log == null)
                {
                    return Task.FromResult(string.Empty);
                }
                var json = JsonConvert.SerializeObject(log);
                return Task.Run(() =>
                {
                    var answer = string.Empty;
                    for (var times = 0; times < Attempts && string.IsNullOrEmpty(answer); times++)
                    {
                        answer = GatewayUtils.SendPrintLogAsync(ConfigurationUtil.PrintLogUrl, ConfigurationUtil.ServiceDomain, json, times).Result;
                    }
                    return answer;
                });
            }
            catch (Exception e)
            {
                logger.Error("Send print log error:" + e.Message);
                return Task.FromResult(string.Empty);
            }
        }
    }
}
