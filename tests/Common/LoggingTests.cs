/*
 * Checks that the logger writes per-level daily files under Log. Info lines go only to the Info
 * file, and errors go to the Error file with their message and stack trace.
 */
using System;
using System.IO;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using Xunit;

namespace TELVOVIO.OpenCloudPrint.Tests.Common
{
    public class LoggingTests
    {
        /// <summary>
        /// Today's log of the level (Info or Error), from the character offset on.
        /// </summary>
        internal static string ReadLog(string level, int from = 0)
        {
            // The file is named for the day as yyyyMMdd, with no extension, under Log and the
            // level's folder.
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", level, DateTime.Now.ToString("yyyyMMdd"));
            if (!File.Exists(path))
            {
                return string.Empty;
            }
            // FileShare.ReadWrite lets the file be read while the logger still holds it open for
            // writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                // The from offset skips text already there, for callers that note the length
                // beforehand.
                return reader.ReadToEnd().Substring(from);
            }
        }

        [Fact]
        public void LoggerWritesMessagesAndExceptionStackTracesToTheConfiguredFiles()
        {
            var logger = new Log4NetFactory("Config\\log4net.config", "tests").GetLogger(typeof(LoggingTests));
            // A fresh marker tells this run's lines apart from earlier ones in the same day's
            // files.
            var marker = Guid.NewGuid().ToString("N");
            logger.Info("info " + marker);
            try
            {
                throw new InvalidOperationException("boom " + marker);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            Assert.Contains("info " + marker, ReadLog("Info"));
            var errors = ReadLog("Error");
            Assert.DoesNotContain("info " + marker, errors);
            Assert.Contains("boom " + marker, errors);
            // The test method's name can only come from the stack trace, so this shows the trace
            // was logged.
            Assert.Contains(nameof(LoggerWritesMessagesAndExceptionStackTracesToTheConfiguredFiles), errors);
        }
    }
}
