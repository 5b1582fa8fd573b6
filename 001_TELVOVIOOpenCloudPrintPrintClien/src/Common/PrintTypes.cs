using System.Collections.Generic;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// The orderTypes of V1/V2 telegrams, and the V2 statuses of their replies.
    /// </summary>
    public static class PrintTypes
    {
        public const string PrinterList = "GET_Printers";

        public const string VersionCheck = "GET_Version";

        public const string SetDefaultPrinter = "SET_DefaultPrinter";

        public const string PreView = "PRE_View";

        public const string PreViewMulti = "PRE_View:multi";

        /// <summary>
        /// No orderType (the value the wrapper service's comment gives).
        /// </summary>
        public const string RETURN_ERROR_NOORDERTYPE = "noordertype";

        /// <summary>
        /// No telegram.
        /// </summary>
        public const string RETURN_ERROR_NOREQUESTMESSAGE = "norequestmessage";

        private static readonly Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { "200", "成功" },
            { "400", "请求报文错误" },
            { "401", "缺少参数" },
            { "404", "资源不存在" },
            { "413", "文档数量超过上限" },
            { "500", "内部错误" },
            { "502", "外部服务错误" },
            { "503", "打印机错误" },
            { RETURN_ERROR_NOORDERTYPE, "缺少orderType" },
            { RETURN_ERROR_NOREQUESTMESSAGE, "没有请求报文" }
        };

        /// <summary>
        /// The text of a V2 status (those of ErrorMessageProcess and "200"); "未知状态" for any other.
        /// </summary>
        public static string ResponseMessageByCode(string statusCode)
        {
            string message;
            return statusCode != null && Messages.TryGetValue(statusCode, out message) ? message : "未知状态";
        }
    }
}
