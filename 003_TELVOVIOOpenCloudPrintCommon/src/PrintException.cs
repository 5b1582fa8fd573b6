/*
 * Exception for print failures whose two-string constructors join code and argument with a colon;
 * for example, code "E1" and argument "x" give the message "E1:x".
 */
using TELVOVIO.OpenCloudPrint.Interfaces;
using System;

namespace TELVOVIO.OpenCloudPrint.Common
{
    [Serializable]
    internal class PrintException : ApplicationException
    {
        public PrintException()
        {
        }

        public PrintException(string message) : base(message)
        {
        }

        public PrintException(string message, System.Exception inner) : base(message, inner)
        {
        }

        public PrintException(string code, string arg) : base(code + ":" + arg)
        {
        }

        public PrintException(string code, string arg, System.Exception inner) : base(code + ":" + arg, inner)
        {
        }
    }
}
