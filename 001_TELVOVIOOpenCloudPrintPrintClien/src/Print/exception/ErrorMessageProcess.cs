using System.Collections.Generic;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.exception
{
    public static class ErrorMessageProcess
    {
        /// <summary>
        /// Error code → V2 status and message.
        /// </summary>
        private static readonly Dictionary<string, string[]> Errors = new Dictionary<string, string[]>
        {
            { "JDE0000001", new[] { "500", "打印任务出队失败" } },
            { "JDE0000002", new[] { "401", "缺少参数" } },
            { "JDE0000003", new[] { "400", "报文为空" } },
            { "JDE0000004", new[] { "413", "文档数量超过上限" } },
            { "JDE0000005", new[] { "400", "不支持的指令" } },
            { "JDE0000600", new[] { "404", "模板内容为空" } },
            { "JDE0000700", new[] { "500", "模板解析或合并错误" } },
            { "JDE0000800", new[] { "502", "模板下载失败" } },
            { "JDE0000900", new[] { "401", "缺少模板编码" } },
            { "JDE0001000", new[] { "400", "打印数据为空" } },
            { "JDE0007000", new[] { "400", "缺少打印数据newPrintData" } },
            { "JDE0008000", new[] { "500", "打印数据合并错误" } },
            { "JDE0100000", new[] { "400", "不支持的文件来源" } },
            { "JDE0100001", new[] { "400", "不支持的文件类型" } },
            { "JDE0100002", new[] { "404", "打印文件不存在" } },
            { "JDE1000000", new[] { "503", "打印机错误" } },
            { "JDE2000000", new[] { "500", "渲染错误" } },
            { "JDEx000000", new[] { "500", "未知错误" } }
        };

        /// <summary>
        /// Maps an error message ("JDEnnnnnnn" or "JDEnnnnnnn:arg") to what the replies say: the
        /// argument is added to the message, and any other text is the unknown error JDEx000000.
        /// The V3 code is the error code.
        /// </summary>
        public static ErrorMessageEntity ErrorForPrintStatus(string exceptionMessage)
        {
            var text = exceptionMessage ?? "";
            var split = text.IndexOf(':');
            var code = split < 0 ? text : text.Substring(0, split);
            var arg = split < 0 ? "" : text.Substring(split + 1);
            if (!Errors.ContainsKey(code))
            {
                code = "JDEx000000";
                arg = "";
            }
            var message = Errors[code][1] + (arg == "" ? "" : ":" + arg);
            return new ErrorMessageEntity
            {
                RspToUserMsg = message,
                ReturnErrorCode = Errors[code][0],
                ReturnErrorCodeV3 = code,
                PrintErrorMessage = message
            };
        }
    }
}
