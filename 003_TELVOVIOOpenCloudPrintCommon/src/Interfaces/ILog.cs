using System;

namespace TELVOVIO.OpenCloudPrint.Interfaces
{
    /// <summary>
    /// Logger of one type; an Exception passed as the message is written with its stack trace.
    /// </summary>
    public interface ILog
    {
        void Info(object message);

        void Warn(object message);

        void Error(object message);

        void Error(object message, Exception exception);
    }
}
