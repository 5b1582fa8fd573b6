using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using MediatR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.Common;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.IOC;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.Mediator;
using TELVOVIO.OpenCloudPrint.Model.DataAccess;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.exception;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.handlers;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print
{
    /// <summary>
    /// Carries out the command of one V1/V2 telegram and gives its reply, a SendDomain as JSON. A
    /// print leaves the job's state here (status, details, errors, count, job notification) for the
    /// caller's log and error reply; failures are thrown.
    /// </summary>
    public class BasePrintServiceController
    {
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), AppDescriptor.AppName);
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The job's V2 status: "200" done, else the status ErrorMessageProcess gives.
        /// </summary>
        public string response_status { get; set; }

        public JObject jDetails { get; set; } = new JObject();

        /// <summary>
        /// The documents that failed, with their messages.
        /// </summary>
        public JArray jErrors { get; set; } = new JArray();

        public int RequestDataCount { get; set; }

        public string errorinfo { get; set; } = string.Empty;

        /// <summary>
        /// The job as recorded in print_job.
        /// </summary>
        public PrintJobNotification PJN { get; set; } = new PrintJobNotification();

        /// <summary>
        /// The installed printers, comma-separated; the detail lists them and the default printer.
        /// </summary>
        public string GetPrinters(string key)
        {
            var printers = PrintNames.GetLocalPrinter();
            var detail = new JObject { ["printers"] = new JArray(printers), ["defaultPrinter"] = PrintNames.DefaultPrinter };
            return GetReponseMsg("6", "获取打印机成功", string.Join(",", printers), key, "200", "true", detail);
        }

        public string GetVersions(string key)
        {
            return GetReponseMsg("10005", "获取版本成功", AppManagementInfo.GetAppVersion, key, "200", "true");
        }

        public string GetUUID(string key)
        {
            return GetReponseMsg("2", "获取UUID成功", AppManagementInfo.GetUUID(), key, "200", "true");
        }

        public string GetUniqeSerialNum(string key)
        {
            return GetReponseMsg("2", "获取CPU序列号成功", AppManagementInfo.GetCpuSerialNum(), key, "200", "true");
        }

        /// <summary>
        /// Makes the printer this machine's default printer.
        /// </summary>
        public string SetDefPrinter(string key, string printName)
        {
            if (string.IsNullOrEmpty(printName))
            {
                return GetReponseMsg("10004", "指定打印机为空", string.Empty, key, "401", "false");
            }
            else if (Externs.SetDefaultPrinter(printName))
            {
                return GetReponseMsg("10004", "设置为默认打印机成功！", printName, key, "200", "true");
            }
            return GetReponseMsg("10004", "设置为默认打印机失败！", printName, key, "503", "false");
        }

        /// <summary>
        /// The print data decrypted (SecurityControl).
        /// </summary>
        public string DecodePrintdata(string key, string data)
        {
            return GetReponseMsg("2", "解密成功", SecurityControl.DecryptPrintData(data), key, "200", "true");
        }

        /// <summary>
        /// Runs a telegram's print or preview in the pipeline that takes its shape: the taskID form
        /// (operator, appKey, templateCode, printData, outputConfig) in PrintTaskHandler; a message
        /// with a printType in PrintDispatcher; pages in printData previewed by PrintPreView
        /// (PRE_View the first page, PRE_View:multi every page, code 8 and 9, the images in content
        /// and detailinfo.imgdata) or printed by MultiPrintServiceNew on the pages' printerName or
        /// the telegram's parameters.printName (the default printer when not installed). A failure
        /// leaves its status and text (ErrorMessageProcess) in response_status and errorinfo.
        /// </summary>
        public string PrintTaskDistribute(string key, string clientId, JObject telegram, ref PrintLog log)
        {
            try
            {
                return DistributeTask(key, clientId, telegram, ref log);
            }
            catch (Exception ex)
            {
                var error = ErrorMessageProcess.ErrorForPrintStatus(ex.Message);
                response_status = error.ReturnErrorCode;
                errorinfo = error.RspToUserMsg;
                throw;
            }
        }

        private string DistributeTask(string key, string clientId, JObject telegram, ref PrintLog log)
        {
            int version;
            int.TryParse(telegram["version"]?.ToString(), out version);
            PJN.JobID = key;
            PJN.Version = version;
            PJN.CreateTime = DateTime.Now;
            var orderType = telegram["orderType"]?.ToString();
            var pages = telegram[CommonFileds.PRINT_DATA] as JArray;
            RequestDataCount = pages?.Count ?? 0;
            var code = "2";
            var content = string.Empty;
            var message = "打印成功";
            if (telegram["taskID"] != null && telegram["outputConfig"] != null)
            {
                return PrintTask(key, telegram, log);
            }
            else if (telegram[CommonFileds.PRINT_TYPE] != null)
            {
                log.PrinterName = telegram[CommonFileds.PRINT_NAME]?.ToString() ?? pages?.FirstOrDefault()?["printerName"]?.ToString() ?? PrintNames.DefaultPrinter;
                new PrintDispatcher().Dispatch2(telegram.ToString());
            }
            else if (pages == null || pages.Count == 0)
            {
                throw new PrintException("JDE0001000");
            }
            else if (orderType == PrintTypes.PreView || orderType == PrintTypes.PreViewMulti)
            {
                code = orderType == PrintTypes.PreView ? "8" : "9";
                var images = new PrintPreView().StartView(orderType == PrintTypes.PreView ? new JArray(pages[0]) : pages);
                content = string.Join(",", images);
                jDetails["imgdata"] = orderType == PrintTypes.PreView ? (JToken)content : new JArray(images);
                message = "预览成功";
            }
            else
            {
                var printer = PrinterUtil.CheckPrinter(pages[0]["printerName"]?.ToString() ?? telegram["parameters"]?["printName"]?.ToString());
                foreach (JObject page in pages)
                {
                    page["printerName"] = printer;
                }
                log.PrinterName = printer;
                PJN.PrintName = printer;
                PJN.Num = RequestDataCount;
                new MultiPrintServiceNew().StartPrint(key, pages);
                PJN.Status = (int)EnumTaskStatus.PrintSuccess;
                PJN.UpdateTime = DateTime.Now;
                MediatorContainer.MediatRContainer.Container.Resolve<IMediator>().Publish(PJN);
            }
            response_status = "200";
            jDetails["total"] = $"{RequestDataCount}-{RequestDataCount}";
            jDetails["errors"] = jErrors;
            jDetails["info"] = message;
            return GetReponseMsg(code, message, content, key, response_status, "true", jDetails);
        }

        /// <summary>
        /// The taskID form as a task of PrintTaskHandler: one document per print data (an array
        /// gives several) of the templateCode, printed to the outputConfig.
        /// </summary>
        private string PrintTask(string key, JObject telegram, PrintLog log)
        {
            var datas = telegram[CommonFileds.PRINT_DATA] as JArray ?? new JArray(telegram[CommonFileds.PRINT_DATA]);
            var task = new PrintTaskEntity
            {
                callSystem = telegram["appKey"]?.ToString(),
                operater = telegram["operator"]?.ToString(),
                documents = datas.Select((data, i) => new PrintDocumentsDTO
                {
                    documentId = (i + 1).ToString(),
                    templateCode = telegram["templateCode"]?.ToString(),
                    templateVersion = telegram["templateVersion"]?.ToString(),
                    printData = data.Type == JTokenType.String ? data.ToString() : data.ToString(Formatting.None)
                }).ToList(),
                outputConfig = (telegram["outputConfig"] as JArray ?? new JArray(telegram["outputConfig"])).ToObject<List<OutputConfigDTO>>()
            };
            RequestDataCount = task.documents.Count;
            var handler = new PrintTaskHandler(task, key) { logEntity = log, printType = "print" };
            var result = JObject.Parse(handler.TaskDispatch());
            jErrors = result["errors"] as JArray ?? new JArray(handler.outputDetailList.Where(o => o.info != null).SelectMany(o => o.info));
            var failed = handler.errorPrintCount > 0;
            response_status = failed ? ErrorMessageProcess.ErrorForPrintStatus(handler.PrintReturnCode).ReturnErrorCode : "200";
            var message = failed ? $"失败{handler.errorPrintCount}条" : "打印成功";
            PJN.PrintName = log.PrinterName;
            PJN.Num = RequestDataCount;
            PJN.Status = (int)(failed ? EnumTaskStatus.PrintFail : EnumTaskStatus.PrintSuccess);
            PJN.Note = failed ? message : null;
            PJN.UpdateTime = DateTime.Now;
            MediatorContainer.MediatRContainer.Container.Resolve<IMediator>().Publish(PJN);
            jDetails["total"] = $"{RequestDataCount}-{RequestDataCount - handler.errorPrintCount}";
            jDetails["errors"] = jErrors;
            jDetails["info"] = message;
            return GetReponseMsg("2", message, string.Empty, key, response_status, failed ? "false" : "true", jDetails);
        }

        /// <summary>
        /// The status of a print, sent after its reply (code 10002): status "0" the printer still
        /// prints, "1" the print failed or the printer is paused or not found, "2" printed.
        /// </summary>
        public string TryGetPrinterStatus(string printerName, string document, string responseMsg)
        {
            int printerStatus;
            if (!Externs.GetPrinterStatus(printerName, out printerStatus))
            {
                return GetReponseMsg("10002", "打印机不存在", string.Empty, document, "1", "false");
            }
            var printed = JObject.Parse(responseMsg)["success"]?.ToString() == "true";
            var printing = (printerStatus & Externs.PRINTER_STATUS_PRINTING) != 0;
            var paused = (printerStatus & Externs.PRINTER_STATUS_PAUSED) != 0;
            var detail = new JObject { ["printer"] = printerName, ["printerStatus"] = printerStatus };
            var message = paused ? "打印机已暂停" : printing ? "打印机正在打印" : "打印机就绪";
            return GetReponseMsg("10002", message, string.Empty, document, !printed || paused ? "1" : printing ? "0" : "2", "true", detail);
        }

        /// <summary>
        /// The reply as JSON.
        /// </summary>
        /// <param name="status">The V2 status; for a print's status 0 printing, 1 failed, 2 printed.</param>
        public string GetReponseMsg(string code, string message, string content, string key, string status, string isSucess, JObject detail = null)
        {
            // SendDomain takes isSucess second and content sixth.
            var sendDomain = new SendDomain(code, isSucess, message, key, status, content, detail, "");
            return JsonConvert.SerializeObject(sendDomain);
        }
    }
}
