/*
 * Main HTTP entry for print telegrams. PrintController.Post validates the telegram and picks a
 * printer. It then either hands version-3 telegrams to PrintTelegramV3Handler or dispatches on
 * OrderType to a per-request BasePrintServiceController. Failures inside the dispatch become an
 * error reply plus a failed job record published through MediatR. Successful calls are logged with
 * their image data trimmed, and all but three query orders are sent to SmartlogService.
 * ShutDownServerController ends the whole process on a GET.
 */
using System;
using System.Drawing.Printing;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using System.Diagnostics;
using TELVOVIO.OpenCloudPrint.IOC;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.handlers;
using Newtonsoft.Json;
using TELVOVIO.OpenCloudPrint.Common.Utilities;
using TELVOVIO.OpenCloudPrint.PrintClient.Common.Utilities;
using TELVOVIO.OpenCloudPrint.DataAccess;
using Newtonsoft.Json.Linq;
using MediatR;
using TELVOVIO.OpenCloudPrint.Mediator;
using TELVOVIO.OpenCloudPrint.DataAccess.Entities;
using TELVOVIO.OpenCloudPrint.Model.DataAccess;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using System.ComponentModel;
using Autofac;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Interfaces.Print;
using Newtonsoft.Json.Serialization;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace TELVOVIO.OpenCloudPrint.PrintClient
{
    /// <summary>
    /// Exceptions thrown outside Post's own try block, such as while parsing the reply text, reach
    /// ExceptionHandlingAttribute and are only logged there.
    /// </summary>
    [ExceptionHandling]
    public class PrintController : ApiController
    {
        private static ILogFactory log4NetFactory = new Log4NetFactory("Config\\log4net.config", AppDescriptor.AppName);
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Created fresh in each Post call just before dispatch. The catch block reads its
        /// response_status, jDetails and counts, and TryGetPrinterStatus forwards to it, so it must
        /// be set before either runs.
        /// </summary>
        private BasePrintServiceController bpsc;
        public PrintController()
        {
        }

        public JObject Post(TELVOVIO.OpenCloudPrint.Model.OpenCloudTelegramEntity telegramEntity)
        {
            string sendRResult = "";
            // Session id for this request: "http" followed by a 32-hex-digit GUID with no dashes,
            // passed to the handlers and stored in the log.
            string sendSession = "http" + Guid.NewGuid().ToString("N");
            if (telegramEntity == null)
            {
                return JObject.FromObject(new SendDomain()
                {
                    code = "2",
                    key = telegramEntity?.Key,
                    success = "false",
                    message = "Telegram null",
                    status = "Failed",
                    content = string.Empty
                });
            }
            // Serialized once and reused: encrypted for the receive log, then parsed back into rj
            // so the handlers work on the raw JSON tree.
            string context = JsonConvert.SerializeObject(telegramEntity);
            try
            {
                var rsu = new RSAUtile("");
                // Only the encrypted form of the telegram is logged. An encryption failure is
                // logged and does not stop the request.
                logger.Info("Received Telegram [http] => " + rsu.Encrypt(context));
            }
            catch (Exception ex)
            {
                logger.Error("Encrypt error " + ex.Message);
            }
            // An empty name, or a name not in the local printer list, falls back to the default
            // printer.
            string printName = string.IsNullOrEmpty(telegramEntity?.Parameters?.PrintName) ? PrintNames.DefaultPrinter : telegramEntity?.Parameters?.PrintName;
            if (!PrintNames.GetLocalPrinter().Contains(printName))
            {
                printName = PrintNames.DefaultPrinter;
            }

            // Timing starts before dispatch. Duration is recorded only when dispatch finishes
            // without throwing.
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            string templateVersion = telegramEntity?.Version?.ToString();
            PrintLog log = new PrintLog();
            log.ReceiveTime = DateTimeUtil.ConvertDateTimeToLong(DateTime.Now);
            log.SessionID = sendSession;
            JObject rj = (JObject)JsonConvert.DeserializeObject(context);
            // Version "3" telegrams are handled entirely by PrintTelegramV3Handler and return
            // here. They skip the OrderType check, key generation, error mapping and Smartlog
            // sending below, while other versions fall through.
            switch (templateVersion)
            {
                case "3":
                    PrintTelegramV3Handler handler = new PrintTelegramV3Handler(rj, sendSession);
                    handler.logEntity = log;
                    return handler.HttpServiceRun();
            }
            string orderType = telegramEntity?.OrderType;
            // Every other version needs an OrderType; without one the reply is a failure with code
            // 2 and nothing reaches Smartlog.
            if (string.IsNullOrEmpty(orderType))
            {
                return JObject.FromObject(new SendDomain()
                {
                    code = "2",
                    key = telegramEntity?.Key,
                    success = "false",
                    message = "orderType undifined",
                    status = "Failed",
                    content = string.Empty
                });
            }
            string key = telegramEntity?.Key;
            // A missing key is replaced by a 32-hex GUID followed by the local time in the
            // "yyyyMMddHHmmssms" format, so failure records and logs still carry a job id.
            if (string.IsNullOrEmpty(key))
            {
                key = Guid.NewGuid().ToString("N") + DateTime.Now.ToString("yyyyMMddHHmmssms");
            }

            bpsc = new BasePrintServiceController();
            log.Key = key;
            JObject jdetail = new JObject();
            #region telegram
            // Resolved before the try so the catch block can publish job notifications; the
            // null-conditional calls there skip publishing if it is null.
            var mediator = MediatorContainer.MediatRContainer.Container.Resolve<IMediator>();
            try
            {

                // Throwing here, rather than returning, sends the request through the catch path
                // with RETURN_ERROR_NOREQUESTMESSAGE set on bpsc, so a failed job record is
                // written too.
                if (string.IsNullOrEmpty(context) || context.Equals("undefined"))
                {
                    logger.Error(string.Format("Telegram is null {0}", DateTime.Now));
                    bpsc.response_status = PrintTypes.RETURN_ERROR_NOREQUESTMESSAGE;
                    throw new Exception("no request message.");
                }
                log.TelegramContent = telegramEntity.ToString();
                // A version string that is not an integer makes Convert.ToInt32 throw, which also
                // ends in the catch path.
                int print_template_version = string.IsNullOrEmpty(templateVersion) ? 0 : Convert.ToInt32(templateVersion);
                log.TelegramType = orderType;
                // Query orders call dedicated bpsc methods with the key. Preview, print and any
                // unknown order go through PrintTaskDistribute, which gets the log by ref and can
                // fill fields such as the PrinterName used just below.
                switch (orderType)
                {
                    case "GET_Printers"://获取打印机
                        sendRResult = bpsc.GetPrinters(key);
                        break;

                    case "GET_Version"://获取版本
                        sendRResult = bpsc.GetVersions(key);
                        break;

                    case "GET_UUID":
                        sendRResult = bpsc.GetUUID(key);
                        break;

                    case "SET_DefaultPrinter":
                        sendRResult = bpsc.SetDefPrinter(key, printName);
                        break;

                    case "GET_CPUSerialNum":
                        sendRResult = bpsc.GetUniqeSerialNum(key);
                        break;
                    case "PRE_View":
                    case "PRE_View:multi":
                        sendRResult = bpsc.PrintTaskDistribute(key, sendSession, rj, ref log);
                        break;
                    case "Print":
                        sendRResult = bpsc.PrintTaskDistribute(key, sendSession, rj, ref log);
                        // When the cached getPrinterStatus value is exactly "1", printer status is
                        // queried after printing; its return value is discarded and does not
                        // change the reply.
                        if (CachUtile.GetValue("getPrinterStatus") == "1")
                        {
                          TryGetPrinterStatus(log.PrinterName, key, sendRResult);
                        }
                        break;

                    default:
                        sendRResult = bpsc.PrintTaskDistribute(key, sendSession, rj, ref log);
                        if (CachUtile.GetValue("getPrinterStatus") == "1")
                        {
                            TryGetPrinterStatus(log.PrinterName, key, sendRResult);
                        }
                        break;
                }

                stopWatch.Stop();
                log.Duration = stopWatch.ElapsedMilliseconds;

            }
            catch (Exception e)
            {
                logger.Error(e.Message ?? "");
                // Error codes by order type: GET_Printers 6, PRE_View 8, PRE_View:multi 9,
                // GET_Version 10005, SET_DefaultPrinter 10004, and 2 for anything else, including
                // Print and GET_UUID.
                dynamic errorCode = "2";
                switch (orderType)
                {
                    case "GET_Printers":
                        errorCode = "6";
                        break;

                    case "PRE_View":
                        errorCode = "8";
                        break;

                    case "PRE_View:multi":
                        errorCode = "9";
                        break;

                    case "GET_Version":
                        errorCode = "10005";
                        break;

                    case "SET_DefaultPrinter":
                        errorCode = "10004";
                        break;

                    default:
                        errorCode = "2";
                        break;
                }
                // Only keys the dispatch did not already set are filled in. total takes the form
                // "<requested>-0", so 5 requested items give "5-0".
                if (!bpsc.jDetails.ContainsKey("total"))
                {
                    bpsc.jDetails.Add("total", $"{bpsc.RequestDataCount.ToString()}-0");
                }
                if (!bpsc.jDetails.ContainsKey("errors"))
                {
                    bpsc.jDetails.Add("errors", bpsc.jErrors);
                }
                if (!bpsc.jDetails.ContainsKey("info"))
                {
                    bpsc.jDetails.Add("info", e.Message);
                }
                //若参数错误，更新订单号中的任务状态。

                var jobInfo = new PrintJobManager().GetList().Where(s => s.job_id == key).OrderByDescending(a => a.id).FirstOrDefault();
                // If a job row with this key exists and the status is not "502", the newest row
                // (highest id) is updated to PrintFail. Otherwise, including every "502" case, a
                // new PrintFail row is inserted with the chosen printer and requested count. The
                // note text is derived from the response status.
                if (jobInfo != null
                    && bpsc.response_status != "502"
                    )
                {
                    mediator?.Publish(new PrintJobNotification
                    {
                        OperationType = "update",
                        JobID = jobInfo.job_id,
                        ID = jobInfo.id,
                        Status = (int)EnumTaskStatus.PrintFail,
                        PrintName = jobInfo.print_name,
                        Num = jobInfo.num,
                        CreateTime = jobInfo.create_time,
                        UpdateTime = DateTime.Now,
                        Version = jobInfo.version,
                        Note = PrintTypes.ResponseMessageByCode(bpsc.response_status)

                    });
                }
                else
                {
                    mediator?.Publish(new PrintJobNotification
                    {
                        OperationType = "insert",
                        JobID = key,
                        Status = (int)EnumTaskStatus.PrintFail,
                        PrintName = printName,
                        Num = bpsc.RequestDataCount,
                        CreateTime = DateTime.Now,
                        Version = 0,
                        Note = PrintTypes.ResponseMessageByCode(bpsc.response_status)

                    });
                }

                // Error reply: success is "false", status carries bpsc's response status, and
                // content appends bpsc.errorinfo to the exception message.
                return JObject.FromObject(new SendDomain()
                {
                    code = errorCode,
                    message = e.Message,
                    content = e.Message + bpsc.errorinfo,
                    key = key,
                    status = bpsc.response_status,
                    success = "false",
                    detailinfo = bpsc.jDetails
                });
            }



            // Reached only when dispatch did not throw; the log takes the final status and request
            // count.
            log.PrintStatus = bpsc.response_status;
            log.TotalPrintCount = bpsc.RequestDataCount;
            if (!string.IsNullOrEmpty(sendRResult))
            {
                // Codes 8 and 9 are preview replies. Their base64 image in content and
                // detailinfo.imgdata is swapped for a placeholder in this parsed copy only,
                // keeping the log small.
                JObject jResponse = JObject.Parse(sendRResult);
                if (jResponse["code"]?.ToString() == "8" || jResponse["code"]?.ToString() == "9")
                {
                    jResponse["content"] = "base64 image data ...";
                    jResponse["detailinfo"]["imgdata"] = "base64 image data ...";
                }
                log.PrintMessage = jResponse;
            }

            #endregion


            #region log
            // Printer-list, version and default-printer orders are not sent to Smartlog. Every
            // other order, GET_UUID and GET_CPUSerialNum included, rebuilds the same trimmed log
            // fields and sends the record.
            switch (orderType)
            {
                case "GET_Version":
                case "GET_Printers":
                case "SET_DefaultPrinter":
                    break;

                default:
                    log.PrintStatus = bpsc.response_status;
                    log.TotalPrintCount = bpsc.RequestDataCount;
                    if (!string.IsNullOrEmpty(sendRResult))
                    {

                        JObject jResponse = JObject.Parse(sendRResult);
                        if (jResponse["code"]?.ToString() == "8" || jResponse["code"]?.ToString() == "9")
                        {
                            jResponse["content"] = "base64 image data ...";
                            jResponse["detailinfo"]["imgdata"] = "base64 image data ...";
                        }
                        log.PrintMessage = jResponse;
                    }


                    SmartlogService log_service = new SmartlogService();
                    log_service.SendLog(log);
                    break;
            }
            logger.Info($"SendReponse to http request [{key}] : {sendRResult}");
            // The reply is parsed again from sendRResult, not taken from the trimmed jResponse, so
            // preview images reach the caller intact.
            return JObject.Parse(sendRResult);
            #endregion


        }



        /// <summary>
        /// 获取打印机状态
        /// </summary>
        /// <param name="printerName"></param>
        /// <returns></returns>
        private string TryGetPrinterStatus(string printerName, string document, string responseMsg)
        {
            // Called only from Post after bpsc exists. It forwards the printer name, the key as
            // the document, and the reply text.
            return bpsc.TryGetPrinterStatus(printerName, document, responseMsg);
        }


        /// <summary>
        /// 设置默认打印机
        /// </summary>
        /// <returns></returns>
        private SendDomain SetDefPrinter(JObject oj)
        {
            // Reads the printer name from the JSON object. All three outcomes use code 10004 and
            // differ only in message and success flag.
            string printName = oj.ContainsKey(CommonFileds.PRINT_NAME) ? oj[CommonFileds.PRINT_NAME].ToString() : string.Empty;

            if (string.IsNullOrEmpty(printName))
            {
                return GetReponseMsg("10004", "指定打印机为空", string.Empty, string.Empty, string.Empty, "false");
            }
            else if (Externs.SetDefaultPrinter(printName))
            {
                return GetReponseMsg("10004", "设置为默认打印机成功！", string.Empty, string.Empty, string.Empty, "true");
            }
            else
            {
                return GetReponseMsg("10004", "设置为默认打印机失败！", string.Empty, string.Empty, string.Empty, "false");
            }
        }


        /// <summary>
        /// 获取打印机集合
        /// </summary>
        /// <returns></returns>
        private string GetPrinters()
        {
            // Local printer names joined by commas; printers A and B give "A,B".
            var aLstPrinterNames = PrintNames.GetLocalPrinter();
            return String.Join(",", aLstPrinterNames.ToArray());
        }


        /// <summary>
        /// 统一回复
        /// </summary>
        /// <param name="code"></param>
        /// <param name="message"></param>
        /// <param name="content"></param>
        /// <param name="key"></param>
        /// <param name="status"></param>
        /// <param name="isSucess"></param>
        /// <param name="detail"></param>
        /// <returns></returns>
        private SendDomain GetReponseMsg(string code, string message, string content, string key, string status, string isSucess, JObject detail = null)
        {
            // Builds a SendDomain straight from its arguments. detail defaults to null, leaving
            // detailinfo empty.
            return new SendDomain
            {
                code = code,
                message = message,
                content = content,
                key = key,
                status = status,
                success = isSucess,
                detailinfo = detail
            };
        }
    }

    /// <summary>
    /// 服务关闭控制器
    /// </summary>
    [ExceptionHandling]
    public class ShutDownServerController : ApiController
    {
        /// <summary>
        /// Any GET to this controller ends the whole process with exit code 0, stopping the HTTP
        /// host and any in-process print queues.
        /// </summary>
        public void Get()
        {
            Environment.Exit(0);
        }
    }
}
