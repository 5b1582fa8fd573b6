/*
 * Each factory takes the log4net repository of this assembly and configures it from the XML file,
 * unless that full path has already been used in the process. The check uses a case-insensitive
 * set guarded by a lock. The factory then sets the global appName property. GetLogger wraps the
 * log4net logger for the type in a small adapter that implements the program's ILog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using log4net.Config;
using log4net.Repository;
using TELVOVIO.OpenCloudPrint.Interfaces;

namespace TELVOVIO.OpenCloudPrint.Logging.Log4Net
{
    /// <summary>
    /// Loggers over log4net's default repository, which is configured once per config file; a
    /// relative path is taken from the program's folder.
    /// </summary>
    public class Log4NetFactory : ILogFactory
    {
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Case-insensitive, so paths differing only in letter case count as one file and are
        /// loaded once.
        /// </summary>
        private static readonly HashSet<string> ConfiguredFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly ILoggerRepository repository = LogManager.GetRepository(typeof(Log4NetFactory).Assembly);

        /// <summary>
        /// Sets no appName, so any value set by an earlier factory stays.
        /// </summary>
        public Log4NetFactory(string configFile) : this(configFile, string.Empty)
        {
        }

        public Log4NetFactory(string configFile, string appName)
        {
            var path = Path.IsPathRooted(configFile) ? configFile : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFile);
            // The lock keeps two factories built at once from configuring the same file twice, and
            // guards the HashSet, which is not thread-safe.
            lock (SyncRoot)
            {
                if (ConfiguredFiles.Add(path))
                {
                    XmlConfigurator.Configure(repository, new FileInfo(path));
                }
                if (!string.IsNullOrEmpty(appName))
                {
                    // GlobalContext is process-wide, so the last non-empty appName given wins for
                    // every logger.
                    GlobalContext.Properties["appName"] = appName;
                }
            }
        }

        public Interfaces.ILog GetLogger(Type type)
        {
            // The logger is looked up by the repository's name, so it uses the configuration
            // loaded above.
            return new Log4NetLogger(LogManager.GetLogger(repository.Name, type));
        }

        private class Log4NetLogger : Interfaces.ILog
        {
            private readonly log4net.ILog log;

            public Log4NetLogger(log4net.ILog log)
            {
                this.log = log;
            }

            public void Info(object message) => log.Info(message);

            public void Warn(object message) => log.Warn(message);

            public void Error(object message)
            {
                // An Exception passed as the message is logged with its Message as the text and
                // the exception itself, so the layout can print its stack trace.
                if (message is Exception exception)
                {
                    log.Error(exception.Message, exception);
                }
                else
                {
                    log.Error(message);
                }
            }

            public void Error(object message, Exception exception) => log.Error(message, exception);
        }
    }
}
