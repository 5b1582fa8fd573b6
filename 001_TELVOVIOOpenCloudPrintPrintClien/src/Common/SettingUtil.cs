/*
 * Sends trace lines from the print code to the log4net log configured for this application,
 * through one logger created once for the class.
 */
using System;
using System.IO;
using System.Reflection;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    public static class SettingUtil
    {
        /// <summary>
        /// The configuration path is built from the application's base directory, so it does not
        /// depend on the working directory.
        /// </summary>
        private static readonly ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\log4net.config"), AppDescriptor.AppName);
        private static readonly ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Writes a trace line of the print steps to the Info log.
        /// </summary>
        public static void DebugLogRecord(string message)
        {
            // Written at Info level, so the prefix is what sets these trace lines apart from other
            // Info entries.
            logger.Info("[Debug] " + message);
        }
    }
}
