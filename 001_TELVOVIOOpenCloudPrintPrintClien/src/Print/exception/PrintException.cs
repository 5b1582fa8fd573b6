using System;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.exception
{
    /// <summary>
    /// A print failure whose message starts with its code (JDEnnnnnnn); a code and an argument are
    /// joined as "code:arg".
    /// </summary>
    [Serializable]
    public class PrintException : ApplicationException
    {
        public PrintException()
        {
        }

        public PrintException(string message) : base(message)
        {
        }

        public PrintException(string message, Exception inner) : base(message, inner)
        {
        }

        public PrintException(string code, string arg) : base(code + ":" + arg)
        {
        }

        public PrintException(string code, string arg, Exception inner) : base(code + ":" + arg, inner)
        {
        }
    }
}
