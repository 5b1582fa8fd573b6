/*
 * Takes print telegrams (JSON strings tied to a client id), runs each one through a
 * BasePrintServiceController and pushes every response back to the client over WebSocket.
 * StartPrint handles the single telegram given to the first constructor on one background task.
 * StartAsync instead polls PrintQueue in a loop until StopAsync cancels its token. For each
 * telegram the JSON is parsed: version "3" goes to PrintTelegramV3Handler; otherwise the orderType
 * picks a query helper or PrintTaskDistribute, and a telegram without orderType is treated as a
 * task with an outputConfig list. The helpers read the bpsc field, which the processing code
 * replaces with a new controller per telegram, and send through the Fleck service and, when the
 * cached "disableWSS" value is "1", also through the secure WebSocketSharp server. Failures become
 * an error response plus a failed-job notification published through MediatR, and non-query
 * telegrams end with a PrintLog sent to SmartlogService.
 */
using Autofac;
using TELVOVIO.OpenCloudPrint.Common;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Common.Utilities;
using TELVOVIO.OpenCloudPrint.IOC;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Interfaces.Print;
using TELVOVIO.OpenCloudPrint.Interfaces.WebSocket;
using TELVOVIO.OpenCloudPrint.Mediator;
using TELVOVIO.OpenCloudPrint.Model;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.exception;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.handlers;
using MediatR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace TELVOVIO.OpenCloudPrint.PrintClient
{
    public class PrintWrapperServiceNew : IPrintWrapperService
    {
        /// <summary>
        /// Shared by every instance. BaseDirectory is an absolute path, so the inner Path.Combine
        /// already yields a rooted path and the outer Path.Combine returns it unchanged: the config
        /// file is Config\log4net.config under the application base directory.
        /// </summary>
        private static ILogFactory log4NetFactory = new Logging.Log4Net.Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config")), AppDescriptor.AppName);

        /// <summary>
        /// Inside a static initializer MethodBase.GetCurrentMethod() is the type initializer, so
        /// DeclaringType is this class and log lines carry its name.
        /// </summary>
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Replaced by a new controller at the start of every telegram. The helper methods and the
        /// error path read response_status, RequestDataCount, jDetails, jErrors and PJN from
        /// whichever controller this field holds at that moment, so it must be assigned before any
        /// helper is called.
        /// </summary>
        private BasePrintServiceController bpsc;

        /// <summary>
        /// Set only by the two-argument constructor and read only by StartPrint, so StartPrint
        /// needs an instance built with that constructor.
        /// </summary>
        private TelegramContext _telegramContext;

        /// <summary>
        /// Null until StartAsync creates it; StopAsync cancels and disposes it, and the StartAsync
        /// loop stops once cancellation is requested.
        /// </summary>
        private CancellationTokenSource CancellationTokenSource;

        /// <summary>
        /// Filled from outside and drained by the StartAsync loop. A ConcurrentQueue lets producers
        /// enqueue on other threads while the loop dequeues.
        /// </summary>
        public ConcurrentQueue<TelegramContext> PrintQueue { get; set; }

        /// <summary>
        /// Both constructors overwrite the default. In the shown code the name is used only in the
        /// warning logged when StartAsync's token is cancelled.
        /// </summary>
        public string PrinterName { get; set; } = PrintNames.DefaultPrinter;

        /// <param name="telegramContext"></param>
        /// <param name="printerName"></param>
        public PrintWrapperServiceNew(TelegramContext telegramContext, string printerName)
        {
            // The queue is created in both constructors, so PrintQueue is never null whichever one
            // builds the instance.
            PrintQueue = new ConcurrentQueue<TelegramContext>();
            _telegramContext = telegramContext;
            PrinterName = printerName;
        }

        /// <param name="printerName"></param>
        public PrintWrapperServiceNew(string printerName)
        {
            PrinterName = printerName;
            PrintQueue = new ConcurrentQueue<TelegramContext>();
        }

        /// <summary>
        /// task run 
        /// </summary>
        public Task StartPrint()
        {
            // The whole telegram is handled inside this task, and the outer catch swallows every
            // exception, so the returned Task completes normally even when processing fails.
            return Task.Factory.StartNew(() => {
                // Declared before the try so the catch blocks and the logging step at the end can
                // read them; a failure that happens before a value is assigned leaves it empty.
                string clientId = "";
                string telegramId = "";
                string key = "";
                string telegramType = "";

                string response = "";
                PrintLog logEntity = null;

                try
                {
                    SettingUtil.DebugLogRecord("Task Dequeue Start ...");
                    logger.Info("Task Dequeue Start ...");
                    // A fresh controller per telegram keeps jDetails, jErrors, RequestDataCount
                    // and response_status from an earlier telegram out of this one's response and
                    // log.
                    bpsc = new BasePrintServiceController();
                    logEntity = new PrintLog();
                    var telegramContext = _telegramContext;
                    SettingUtil.DebugLogRecord("Task Dequeue...");
                    clientId = telegramContext.ClientId;
                    // The request time is stored in the log as a long produced by
                    // ConvertDateTimeToLong, not as a DateTime.
                    logEntity.ReceiveTime = telegramContext.RequestTime.ConvertDateTimeToLong();
                    logEntity.SessionID = clientId;
                    logEntity.UUID = AppManagementInfo.GetUUID();
                    var telegram = telegramContext.Telegram;                    
                    telegramId = telegramContext.TelegramId;

                    logEntity.TelegramContent = telegram;
                    // The literal string "undefined" is rejected the same as null or empty. This
                    // throw is outside the inner try, so only the outer catch logs it and no
                    // response is sent to the client.
                    if (string.IsNullOrEmpty(telegram) || telegram.Equals("undefined"))
                    {
                        logger.Error("Telegram is null." + telegram);
                        throw new PrintException("JDE0000003", telegram);
                    }

                    // The cast requires a JSON object at the top level; invalid JSON or an array
                    // or primitive throws here, which is also only logged by the outer catch.
                    var jsonObject = (JObject)JsonConvert.DeserializeObject(telegram);
                    var version = jsonObject["version"]?.ToString();
                    // The comparison is on the string form, so both "version": "3" and "version":
                    // 3 match. The V3 handler gets the same logEntity and does its own sending;
                    // none of the steps below run for it.
                    if (version == "3")
                    {
                        var printTelegramV3Handler = new PrintTelegramV3Handler(jsonObject, clientId);
                        printTelegramV3Handler.logEntity = logEntity;                        
                        printTelegramV3Handler.WebsocketServiceRun();
                    }
                    else
                    {
                        // Exceptions from here on are turned into an error response for the
                        // client, unlike those raised earlier in the method.
                        try
                        {
                            // Duration is recorded only when this block ends without an exception,
                            // so a failed telegram is logged without a duration.
                            Stopwatch sw = new Stopwatch();
                            sw.Start();
                            key = jsonObject["key"]?.ToString();
                            // With no key in the telegram a key is generated: 32 hex digits from
                            // the GUID followed by 17 digits of local time down to milliseconds,
                            // 49 characters in total.
                            key = !string.IsNullOrEmpty(key) ? key : Guid.NewGuid().ToString("N") + DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            logger.Info("Task [" + telegramId + "=>" + key + "] begin init.");
                            logEntity.Key = key;
                            telegramType = jsonObject["orderType"]?.ToString();
                            // A telegram with no orderType is accepted only as a task carrying
                            // taskID, operator, appKey and outputConfig; anything else is rejected
                            // in the else branch.
                            if (string.IsNullOrEmpty(telegramType))
                            {
                                var taskID = jsonObject["taskID"]?.ToString();
                                var pin = jsonObject["pin"]?.ToString();
                                var ops = jsonObject["operator"]?.ToString();
                                var appKey = jsonObject["appKey"]?.ToString();

                                var templateCode = jsonObject["templateCode"]?.ToString();
                                var outputConfig = jsonObject["outputConfig"];
                                var printData = jsonObject["printData"];
                                
                                // All four fields are required to enter the task path. If any of
                                // them is missing the else branch throws JDE0000002, and the inner
                                // catch answers with code "2" because telegramType is empty.
                                if (!string.IsNullOrEmpty(ops) && !string.IsNullOrEmpty(appKey) && !string.IsNullOrEmpty(taskID) && outputConfig != null)
                                {
                                    // Collects a leading-comma list of missing fields. A telegram
                                    // lacking templateCode and printData builds
                                    // ",templateCode,printData", which is formatted into the 401
                                    // message.
                                    var emptyNullProp = "";
                                    try
                                    {
                                        if (string.IsNullOrEmpty(templateCode))
                                        {
                                            emptyNullProp += ",templateCode";
                                        }

                                        if (printData == null)
                                        {
                                            emptyNullProp += ",printData";
                                        }

                                        if (outputConfig == null)
                                        {
                                            emptyNullProp += ",outputConfig";
                                        }

                                        if (!string.IsNullOrEmpty(emptyNullProp))
                                        {
                                            // The message "401" is a marker that the catch below
                                            // matches to choose code 401 and the missing-fields
                                            // text.
                                            throw new Exception("401");
                                        }

                                        // An outputConfig array yields one element per output.
                                        // Only entries with outputType "0" are printed; each one
                                        // gets a new parse of the whole telegram whose
                                        // outputConfig is replaced by that single entry. Every
                                        // result is sent to the client by PrintTaskDistribute, but
                                        // response keeps only the last one.
                                        foreach (var output in outputConfig)
                                        {
                                            var outputType = output["outputType"]?.ToString();
                                            var printerName = outputType == "0" ? output["printerName"]?.ToString() : null;
                                            switch (outputType)
                                            {
                                                case "0":
                                                    printerName = output["printerName"]?.ToString();
                                                    break;
                                                case "1":
                                                    //电子面单
                                                    continue;
                                                default:
                                                    continue;
                                            }
                                            //format json data
                                            var jt = (JObject)JsonConvert.DeserializeObject(telegram);
                                            jt["outputConfig"] = output;
                                            // In this path taskID, not key, is passed as the job
                                            // key to the controller.
                                            response = PrintTaskDistribute(taskID, clientId, jt, ref logEntity);
                                        }

                                    }
                                    catch (Exception t)
                                    {
                                        // Every failure here becomes code 500 except the "401"
                                        // marker. This catch does not rethrow, so control
                                        // continues to the stopwatch and the final logging with an
                                        // empty telegramType.
                                        int code = 500;
                                        var message = t.Message;
                                        switch (message)
                                        {
                                            case "401":
                                                code = 401;
                                                message = string.Format(ReponseCodeV3Internal.ResponseMessageByCode(401), emptyNullProp);
                                                break;
                                            default:
                                                message = ReponseCodeV3Internal.ResponseMessageByCode(code);
                                                break;
                                        }

                                        logger.Error("RCV3:" + t.Message, t);
                                        // A null from either resolve only skips that channel,
                                        // because both sends use the null-conditional operator.
                                        var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();

                                        //WSS ssl socket server
                                        ISecureWebSocketSharpServer sslServer = null;
                                        // The secure server is resolved only when the cached
                                        // "disableWSS" value is exactly "1"; for any other value
                                        // only the Fleck service receives the reply.
                                        if (CachUtile.GetValue("disableWSS") == "1")
                                        {
                                            sslServer = WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();
                                        }
                                        // The task-path error reply is built here as {taskID,
                                        // code, msg} rather than through the controller's response
                                        // format. Example: missing templateCode gives code 401 and
                                        // a msg formatted with ",templateCode".
                                        var jObject = new JObject();
                                        jObject["taskID"] = taskID;
                                        jObject["code"] = code;
                                        jObject["msg"] = message;
                                        response = jObject.ToString();
                                        //fleck ws
                                        fleckWebSocketService?.SendReponse(clientId, response, null);
                                        //WSS        
                                        sslServer?.Send(clientId, response, null);
                                        
                                    }
                                }
                                else
                                {
                                    logger.Error("Telegram is unrecognizable.");
                                    // The PrintException thrown next is caught by the inner catch
                                    // below, which builds and sends the error response.
                                    bpsc.response_status = PrintTypes.RETURN_ERROR_NOORDERTYPE;   // ""noordertype"
                                    throw new PrintException("JDE0000002", "orderType");
                                }
                            }
                            else
                            {
                                // The type is recorded only for telegrams that carry an orderType;
                                // the task path leaves it unset in the log.
                                logEntity.TelegramType = telegramType;
                                // Query types call their helper; the two PRE_View types go through
                                // PrintTaskDistribute without a status check; PDF, Print and every
                                // unknown type print and may then start a printer status query.
                                switch (telegramType)
                                {
                                    case "GET_Printers":
                                        response = GetPrinters(key, telegramContext.ClientId);
                                        break;

                                    case "GET_Version":
                                        response = GetVersions(key, telegramContext.ClientId);
                                        break;

                                    case "GET_UUID":
                                        response = GetUUID(key, telegramContext.ClientId);
                                        break;

                                    case "SET_DefaultPrinter":
                                        response = SetDefPrinter(key, jsonObject, telegramContext.ClientId);
                                        break;

                                    case "GET_CPUSerialNum":
                                        response = GetUniqeSerialNum(key, telegramContext.ClientId);
                                        break;
                                    case "PRE_View":
                                    case "PRE_View:multi":
                                        response = PrintTaskDistribute(key, clientId, jsonObject, ref logEntity);
                                        break;
                                    case "PDF":    // pdf HTML批量打印
                                    case "Print":  // 旧的json接口
                                        response = PrintTaskDistribute(key, clientId, jsonObject, ref logEntity);
                                        // The status query runs only when the cached
                                        // "getPrinterStatus" value is "1". It uses
                                        // logEntity.PrinterName, which PrintTaskDistribute can
                                        // fill through its ref parameter, and it does not block
                                        // this task.
                                        if (CachUtile.GetValue("getPrinterStatus") == "1")
                                        {
                                            TryGetPrinterStatus(logEntity.PrinterName, key, clientId, response);
                                        }
                                        break;
                                    default:
                                        response = PrintTaskDistribute(key, clientId, jsonObject, ref logEntity);                                        
                                        if (CachUtile.GetValue("getPrinterStatus") == "1")
                                        {
                                            TryGetPrinterStatus(logEntity.PrinterName, key, clientId, response);
                                        }
                                        break;
                                }
                            }

                            // Reached on success and after the task path's own catch, but not
                            // after an exception caught below.
                            sw.Stop();
                            logEntity.Duration = sw.ElapsedMilliseconds;
                        }
                        catch (Exception ex)
                        {
                            #region
                            // The exception message is mapped to an error model. The user-facing
                            // text falls back to the raw message when no model is returned; the
                            // steps below read ReturnErrorCode from this model.
                            var returnErrorModel = ErrorMessageProcess.ErrorForPrintStatus(ex.Message);
                            var rsptousermsg = ex.Message;
                            if (returnErrorModel!=null) {
                                rsptousermsg = returnErrorModel.RspToUserMsg;
                            }
                            //解析错误信息
                            logger.Error(ex.Message ?? "", ex);
                            // The response code depends on the request type: a failed
                            // PRE_View:multi answers "9", GET_Version "10005", while the task path
                            // (empty telegramType), GET_UUID and print requests answer "2".
                            string code_error = "2";
                            switch (telegramType)
                            {
                                case "GET_Printers":
                                    code_error = "6";
                                    break;
                                case "PRE_View":
                                    code_error = "8";
                                    break;
                                case "PRE_View:multi":
                                    code_error = "9";
                                    break;
                                case "GET_Version":
                                    code_error = "10005";
                                    break;
                                case "SET_DefaultPrinter":
                                    code_error = "10004";
                                    break;
                                default:
                                    code_error = "2";
                                    break;
                            }

                                      //fleck ws
                            var fleckWebSocketServiceError = FleckContainer.Container.Resolve<IFleckWebSocketService>();
                            //WSS ssl socket server
                            ISecureWebSocketSharpServer sslServerError = null;
                            if (CachUtile.GetValue("disableWSS") == "1")
                            {
                                //WSS        
                                sslServerError = WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();
                            }
                            // Keys the controller already wrote during partial processing are
                            // kept; only missing ones are filled. With 5 requested records and no
                            // total set, total becomes "5-0".
                            if (!bpsc.jDetails.ContainsKey("total"))
                            {
                                bpsc.jDetails.Add("total", bpsc.RequestDataCount.ToString() + "-0");
                            }
                            if (!bpsc.jDetails.ContainsKey("errors"))
                            {
                                bpsc.jDetails.Add("errors", bpsc.jErrors);
                            }
                            if (!bpsc.jDetails.ContainsKey("info"))
                            {
                                bpsc.jDetails.Add("info", rsptousermsg);
                            }
                            // The full exception text, including the stack trace, goes to the log
                            // entry while the client only gets rsptousermsg.
                            logEntity.ErrorMessage = ex.ToString();                            

                            // The error reply uses the controller's response format with isSuccess
                            // "false", the mapped error code as status and the details assembled
                            // above.
                            response = bpsc.GetReponseMsg(code_error
                                , rsptousermsg
                                , PrintTypes.ResponseMessageByCode(returnErrorModel.ReturnErrorCode)
                                , key
                                , returnErrorModel.ReturnErrorCode
                                , "false"
                                , bpsc.jDetails);

                            // The error reply reaches the same channels as a normal reply: Fleck
                            // always, the secure server only when it was resolved above.
                            fleckWebSocketServiceError?.SendReponse(clientId, response, null);
                            sslServerError?.Send(clientId, response, null);

                            var mediator = MediatorContainer.MediatRContainer.Container.Resolve<IMediator>();
                            #region 向报表识别平台发送打印通知
                            // The failed-job notification reuses the controller's PJN object,
                            // stamped with this key, Failed status and the current local time, and
                            // is then published through MediatR.
                            bpsc.PJN.JobID = key;
                            bpsc.PJN.Note = PrintTypes.ResponseMessageByCode(returnErrorModel.ReturnErrorCode);
                            bpsc.PJN.Status = (int)JDCloudPrintJobStatus.Failed;
                            bpsc.PJN.CreateTime = DateTime.Now;
                            // Setting response_status here means the log entry written below
                            // records the mapped error code as its print status.
                            bpsc.response_status = returnErrorModel.ReturnErrorCode;
                            mediator?.Publish(bpsc.PJN);
                            #endregion 向报表识别平台发送打印通知
                            #endregion
                        }
                        
                        // GET_Version, GET_Printers and SET_DefaultPrinter end without a log
                        // entry; all other types, including GET_UUID, GET_CPUSerialNum and the
                        // task path with its empty type, send one.
                        switch (telegramType)
                        {
                            case "GET_Version":
                            case "GET_Printers":
                            case "SET_DefaultPrinter":
                                break;
                            default:
                                // Read only now because the controller updates response_status and
                                // RequestDataCount while printing or while the error path runs.
                                logEntity.PrintStatus=bpsc.response_status; //不到最后无真正状态
                                logEntity.TotalPrintCount = bpsc.RequestDataCount;
                                if (!string.IsNullOrEmpty(response))
                                {
                                    // The response must be a JSON object to be parsed. Codes "8"
                                    // and "9" are the preview replies; their image data in content
                                    // and detailinfo.imgdata is replaced by a short placeholder so
                                    // the log does not carry it, which requires detailinfo to be
                                    // present.
                                    var jar = JObject.Parse(response);
                                    var rscode= jar["code"] ?.ToString();
                                    if (rscode == "8" || jar["code"]?.ToString() == "9")
                                    {
                                        jar["content"] = "base64 image data ...";
                                        jar["detailinfo"]["imgdata"] = "base64 image data ...";
                                    }
                                    logEntity.PrintMessage = jar;
                                }

                                // The log entry is sent once per telegram, after the reply has
                                // already gone to the client.
                                SmartlogService smartlogService = new SmartlogService();
                                smartlogService.SendLog(logEntity);
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures from parsing, the V3 handler, the error path itself and the
                    // logging step; these are only logged and no reply is sent.
                    logger.Error($"打印出错:{ex.Message}", ex);
                }
            });
        }

        /// <summary>
        /// task run 
        /// </summary>
        public Task StartAsync()
        {
            // Each call creates a new source in the shared field, and StopAsync cancels whichever
            // source was stored last.
            CancellationTokenSource = new CancellationTokenSource();

            // The callback runs when Cancel is called, so the stop warning is logged at that
            // moment, before the loop has seen the cancellation.
            CancellationTokenSource.Token.Register(() => {
                logger.Warn(PrinterName + " PrintWrapperService Stopped!");
            });

            // The token passed to StartNew only keeps the task from starting if it is already
            // cancelled; stopping a running loop relies on the while condition.
            return Task.Factory.StartNew(() => {

                // Checked once per iteration, so a telegram already being processed finishes
                // before the loop exits.
                while (!CancellationTokenSource.IsCancellationRequested)
                {

                    // Reset for every telegram so the catch blocks and logging never see values
                    // from the previous one.
                    string clientId = "";
                    string telegramId = "";
                    string key = "";
                    string telegramType = "";

                    string response = "";
                    PrintLog logEntity = null;
                    
                    // The loop sleeps 100 ms when the queue is empty, so a new telegram waits at
                    // most about that long before processing starts.
                    if (PrintQueue.Count > 0)
                    {
                        try
                        {
                            SettingUtil.DebugLogRecord("Task Dequeue Start ...");

                            // A new controller for every dequeued telegram; the field is
                            // overwritten here, so helpers still running for the previous telegram
                            // read this new controller.
                            bpsc = new BasePrintServiceController();
                            logEntity = new PrintLog();
                            TelegramContext telegramContext = null;

                            // TryDequeue can fail if the queue was emptied after the Count check.
                            // JDE0000001 then goes only to the outer catch and the loop moves on
                            // to the next iteration.
                            if (!PrintQueue.TryDequeue(out telegramContext) || telegramContext == null)
                            {
                                logger.Error("Print queue dequeue error:" + telegramContext?.ToString());
                                throw new PrintException("JDE0000001");
                            }

                            SettingUtil.DebugLogRecord("Task Dequeue...");

                            clientId = telegramContext.ClientId;
                            // From here on the processing mirrors StartPrint step by step, so a
                            // change to one path usually needs the same change in the other.
                            logEntity.ReceiveTime = telegramContext.RequestTime.ConvertDateTimeToLong();
                            logEntity.SessionID = clientId;
                            logEntity.UUID = AppManagementInfo.GetUUID();
                            var telegram = telegramContext.Telegram;
                            telegramId = telegramContext.TelegramId;
                            logEntity.TelegramContent = telegram;
                            // As in StartPrint, an empty or "undefined" telegram is only logged by
                            // the outer catch; the client gets no reply.
                            if (string.IsNullOrEmpty(telegram) || telegram.Equals("undefined"))
                            {
                                logger.Error("Telegram is null." + telegram);
                                throw new PrintException("JDE0000003", telegram);
                            }

                            // A telegram that is not a JSON object fails here and is logged
                            // without a reply, and the loop continues with the next item.
                            var jsonObject = (JObject)JsonConvert.DeserializeObject(telegram);
                            var version = jsonObject["version"]?.ToString();
                            // The V3 handler receives this telegram's log entry and handles
                            // replies itself; the rest of the iteration is skipped for it.
                            if (version == "3")
                            {
                                var printTelegramV3Handler = new PrintTelegramV3Handler(jsonObject, clientId);
                                printTelegramV3Handler.logEntity = logEntity;
                                printTelegramV3Handler.WebsocketServiceRun();
                            }
                            else
                            {
                                try
                                {
                                    Stopwatch sw = new Stopwatch();
                                    sw.Start();
                                    key = jsonObject["key"]?.ToString();
                                    // A key from the telegram is kept as given; only a missing or
                                    // empty one is replaced by the 49-character
                                    // GUID-plus-timestamp value.
                                    key = !string.IsNullOrEmpty(key) ? key : Guid.NewGuid().ToString("N") + DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                    logger.Info("Task [" + telegramId + "=>" + key + "] begin init.");
                                    logEntity.Key = key;
                                    telegramType = jsonObject["orderType"]?.ToString();
                                    if (string.IsNullOrEmpty(telegramType))
                                    {
                                        var taskID = jsonObject["taskID"]?.ToString();
                                        var pin = jsonObject["pin"]?.ToString();
                                        var ops = jsonObject["operator"]?.ToString();
                                        var appKey = jsonObject["appKey"]?.ToString();

                                        var templateCode = jsonObject["templateCode"]?.ToString();
                                        var outputConfig = jsonObject["outputConfig"];
                                        var printData = jsonObject["printData"];

                                        // Missing any of operator, appKey, taskID or outputConfig
                                        // sends the telegram to the else branch, which is answered
                                        // as an unrecognized order type.
                                        if (!string.IsNullOrEmpty(ops) && !string.IsNullOrEmpty(appKey) && !string.IsNullOrEmpty(taskID) && outputConfig != null)
                                        {

                                            // The list of missing fields starts empty so a
                                            // telegram that has every field passes the check with
                                            // nothing to report.
                                            var emptyNullProp = "";
                                            try
                                            {
                                                if (string.IsNullOrEmpty(templateCode))
                                                {
                                                    emptyNullProp += ",templateCode";
                                                }

                                                if (printData == null)
                                                {
                                                    emptyNullProp += ",printData";
                                                }

                                                if (outputConfig == null)
                                                {
                                                    emptyNullProp += ",outputConfig";
                                                }

                                                if (!string.IsNullOrEmpty(emptyNullProp))
                                                {
                                                    throw new Exception("401");
                                                }

                                                // Each printable entry of outputConfig becomes its
                                                // own job carrying only that entry; entries with
                                                // outputType "1" or any other value are skipped
                                                // without a reply.
                                                foreach (var output in outputConfig)
                                                {
                                                    var outputType = output["outputType"]?.ToString();
                                                    var printerName = outputType == "0" ? output["printerName"]?.ToString() : null;
                                                    switch (outputType)
                                                    {
                                                        case "0":
                                                            printerName = output["printerName"]?.ToString();
                                                            break;
                                                        case "1":
                                                            //电子面单
                                                            continue;
                                                        default:
                                                            continue;
                                                    }
                                                    //format json data
                                                    var jt = (JObject)JsonConvert.DeserializeObject(telegram);
                                                    jt["outputConfig"] = output;
                                                    // The same taskID is used for every output entry, so
                                                    // all jobs from one telegram share one key.
                                                    response = PrintTaskDistribute(taskID, clientId, jt, ref logEntity);
                                                }

                                            }
                                            catch (Exception t)
                                            {
                                                // Failures while printing the outputs answer with
                                                // code 500, missing fields with 401; the loop
                                                // iteration then goes on to logging.
                                                int code = 500;
                                                var message = t.Message;
                                                switch (message)
                                                {
                                                    case "401":
                                                        code = 401;
                                                        message = string.Format(ReponseCodeV3Internal.ResponseMessageByCode(401), emptyNullProp);
                                                        break;
                                                    default:
                                                        message = ReponseCodeV3Internal.ResponseMessageByCode(code);
                                                        break;
                                                }
                                                logger.Error("RCV3:" + t.Message, t);
                                                
                                                var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();

                                                //WSS ssl socket server
                                                ISecureWebSocketSharpServer sslServer = null;
                                                // The secure server is used only when the cached
                                                // "disableWSS" value is "1".
                                                if (CachUtile.GetValue("disableWSS") == "1")
                                                {
                                                    sslServer = WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();
                                                }
                                                var jObject = new JObject();
                                                jObject["taskID"] = taskID;
                                                jObject["code"] = code;
                                                jObject["msg"] = message;
                                                response = jObject.ToString();
                                                //fleck ws
                                                fleckWebSocketService?.SendReponse(clientId, response, null);
                                                //WSS        
                                                sslServer?.Send(clientId, response, null);
                                            }
                                        }
                                        else
                                        {
                                            logger.Error("Telegram is unrecognizable.");
                                            bpsc.response_status = PrintTypes.RETURN_ERROR_NOORDERTYPE;   // ""noordertype"
                                            // Caught by the inner catch below, which answers with
                                            // code "2" because telegramType is empty.
                                            throw new PrintException("JDE0000002", "orderType");
                                        }
                                    }
                                    else
                                    {
                                        logEntity.TelegramType = telegramType;
                                        // The same dispatch as in StartPrint: query helpers reply
                                        // directly, print types go through PrintTaskDistribute.
                                        switch (telegramType)
                                        {
                                            case "GET_Printers":
                                                response = GetPrinters(key, telegramContext.ClientId);
                                                break;

                                            case "GET_Version":
                                                response = GetVersions(key, telegramContext.ClientId);
                                                break;

                                            case "GET_UUID":
                                                response = GetUUID(key, telegramContext.ClientId);
                                                break;

                                            case "SET_DefaultPrinter":
                                                response = SetDefPrinter(key, jsonObject, telegramContext.ClientId);
                                                break;

                                            case "GET_CPUSerialNum":
                                                response = GetUniqeSerialNum(key, telegramContext.ClientId);
                                                break;
                                            case "PRE_View":
                                            case "PRE_View:multi":
                                                response = PrintTaskDistribute(key, clientId, jsonObject, ref logEntity);
                                                break;
                                            case "PDF":    // pdf HTML批量打印
                                            case "Print":  // 旧的json接口
                                                response = PrintTaskDistribute(key, clientId, jsonObject, ref logEntity);
                                                // A value of "1" starts the status query without
                                                // waiting for it, so the next telegram can be
                                                // dequeued while it runs.
                                                if (CachUtile.GetValue("getPrinterStatus") == "1")
                                                {
                                                    TryGetPrinterStatus(logEntity.PrinterName, key, clientId, response);
                                                }
                                                break;
                                            default:
                                                response = PrintTaskDistribute(key, clientId, jsonObject, ref logEntity);                                                
                                                if (CachUtile.GetValue("getPrinterStatus") == "1")
                                                {
                                                    TryGetPrinterStatus(logEntity.PrinterName, key, clientId, response);
                                                }
                                                break;
                                        }
                                    }

                                    // Not reached when an exception jumps to the catch below,
                                    // which leaves Duration unset in that telegram's log.
                                    sw.Stop();
                                    logEntity.Duration = sw.ElapsedMilliseconds;
                                }
                                catch (Exception ex)
                                {
                                    #region
                                    // Falls back to the raw exception message when the mapping
                                    // returns no model.
                                    var returnErrorModel = ErrorMessageProcess.ErrorForPrintStatus(ex.Message);
                                    var rsptousermsg = ex.Message;
                                    if (returnErrorModel != null)
                                    {
                                        rsptousermsg = returnErrorModel.RspToUserMsg;
                                    }
                                    //解析错误信息
                                    logger.Error(ex.Message ?? "", ex);
                                    // A failed PRE_View answers "8", GET_Printers "6",
                                    // SET_DefaultPrinter "10004"; anything unlisted answers "2".
                                    string code_error = "2";
                                    switch (telegramType)
                                    {
                                        case "GET_Printers":
                                            code_error = "6";
                                            break;
                                        case "PRE_View":
                                            code_error = "8";
                                            break;
                                        case "PRE_View:multi":
                                            code_error = "9";
                                            break;
                                        case "GET_Version":
                                            code_error = "10005";
                                            break;
                                        case "SET_DefaultPrinter":
                                            code_error = "10004";
                                            break;
                                        default:
                                            code_error = "2";
                                            break;
                                    }

                                    //fleck ws
                                    var fleckWebSocketServiceError = FleckContainer.Container.Resolve<IFleckWebSocketService>();
                                    //WSS ssl socket server
                                    ISecureWebSocketSharpServer sslServerError = null;
                                    if (CachUtile.GetValue("disableWSS") == "1")
                                    {
                                        //WSS        
                                        sslServerError = WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();
                                    }
                                    // Only missing detail keys are added, keeping any the
                                    // controller set before the failure.
                                    if (!bpsc.jDetails.ContainsKey("total"))
                                    {
                                        bpsc.jDetails.Add("total", bpsc.RequestDataCount.ToString() + "-0");
                                    }
                                    if (!bpsc.jDetails.ContainsKey("errors"))
                                    {
                                        bpsc.jDetails.Add("errors", bpsc.jErrors);
                                    }
                                    if (!bpsc.jDetails.ContainsKey("info"))
                                    {
                                        bpsc.jDetails.Add("info", rsptousermsg);
                                    }
                                    logEntity.ErrorMessage = ex.ToString();
                                    // The error reply is built by the controller with isSuccess
                                    // "false" and sent on both channels below.
                                    response = bpsc.GetReponseMsg(code_error
                                        , rsptousermsg
                                        , PrintTypes.ResponseMessageByCode(returnErrorModel.ReturnErrorCode)
                                        , key
                                        , returnErrorModel.ReturnErrorCode
                                        , "false"
                                        , bpsc.jDetails);

                                    fleckWebSocketServiceError?.SendReponse(clientId, response, null);
                                    sslServerError?.Send(clientId, response, null);

                                    var mediator = MediatorContainer.MediatRContainer.Container.Resolve<IMediator>();
                                    #region 向报表识别平台发送打印通知
                                    // The failed-job notification carries this telegram's key and
                                    // the mapped error text.
                                    bpsc.PJN.JobID = key;
                                    bpsc.PJN.Note = PrintTypes.ResponseMessageByCode(returnErrorModel.ReturnErrorCode);
                                    bpsc.PJN.Status = (int)JDCloudPrintJobStatus.Failed;
                                    bpsc.PJN.CreateTime = DateTime.Now; ;
                                    bpsc.response_status = returnErrorModel.ReturnErrorCode;
                                    mediator?.Publish(bpsc.PJN);
                                    #endregion 向报表识别平台发送打印通知
                                    #endregion
                                }

                                // The three query types skip the log; every other type, including
                                // the empty one, is logged.
                                switch (telegramType)
                                {
                                    case "GET_Version":
                                    case "GET_Printers":
                                    case "SET_DefaultPrinter":
                                        break;
                                    default:
                                        logEntity.PrintStatus = bpsc.response_status; //不到最后无真正状态
                                        logEntity.TotalPrintCount = bpsc.RequestDataCount;
                                        if (!string.IsNullOrEmpty(response))
                                        {
                                            // Preview replies with code "8" or "9" have their
                                            // image data replaced before the reply is stored in
                                            // the log.
                                            var jar = JObject.Parse(response);
                                            var rscode = jar["code"]?.ToString();
                                            if (rscode == "8" || jar["code"]?.ToString() == "9")
                                            {
                                                jar["content"] = "base64 image data ...";
                                                jar["detailinfo"]["imgdata"] = "base64 image data ...";
                                            }
                                            logEntity.PrintMessage = jar;
                                        }

                                        // One log entry is sent per processed telegram.
                                        SmartlogService smartlogService = new SmartlogService();
                                        smartlogService.SendLog(logEntity);
                                        break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Catching here keeps one bad telegram from ending the loop; the next
                            // iteration continues with the queue.
                            logger.Error($"打印出错:{ex.Message}", ex);
                        }
                    }
                    else
                    {
                        // Sleeping instead of spinning keeps an empty queue from busy-waiting a
                        // CPU core.
                        Thread.Sleep(100);
                    }
                }

            }, CancellationTokenSource.Token);
        }

        /// <returns></returns>
        public Task StopAsync()
        {
            // Does nothing when StartAsync was never called. Cancel runs first so the registered
            // warning fires and the loop sees the request before the source is disposed.
            return Task.Factory.StartNew(() => {
                if (CancellationTokenSource == null)
                {
                    return;
                }
                else
                {
                    CancellationTokenSource?.Cancel();
                    CancellationTokenSource?.Dispose();
                }
            });
        }

        /// <summary>
        /// 验证打印机名称
        /// </summary>
        /// <param name="printer">打印机名称</param>
        private void ValidPrinterName(ref string printer)
        {
            // The known printers come from the cached PRINTERS value split on commas, and the
            // match is exact and case sensitive. With a cached "A, B" the second entry is " B", so
            // "B" is not found and the default printer is used instead.
            if (!string.IsNullOrEmpty(printer))
            {
                string[] printers = CachUtile.GetDic(CommonFileds.PRINTERS).Split(',');
                if (!printers.Contains(printer))
                {
                    string debugStr = "Appoint [" + printer + "] not exist，use default printer [" + PrintNames.DefaultPrinter + "] ";
                    logger.Info(debugStr);
                    printer = PrintNames.DefaultPrinter;
                }
            }
            else
            {
                string debugStr = "Appoint no printer，use default printer [" + PrintNames.DefaultPrinter + "] ";
                logger.Info(debugStr);
                printer = PrintNames.DefaultPrinter;
            }
        }

        /// <summary>
        /// 异步获取打印机状态
        /// </summary>
        /// <param name="printer"></param>
        /// <param name="document"></param>
        /// <param name="clientId"></param>
        /// <param name="reponse"></param>
        public void TryGetPrinterStatus(string printer, string document, string clientId, string reponse)
        {
            // Runs without being awaited, so the caller returns at once. The lambda reads the bpsc
            // field when it runs, not when it is scheduled, and replies on its own through the
            // same channels as the other helpers.
            Task.Factory.StartNew(() => {
                var msg = bpsc.TryGetPrinterStatus(printer, document, reponse);
                //fleck ws
                var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();
                fleckWebSocketService?.SendReponse(clientId, msg, null);

                //WSS ssl socket server
                if (CachUtile.GetValue("disableWSS") == "1")
                {
                    //WSS        
                    var sslServer = WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();
                    sslServer?.Send(clientId, msg, null);
                }
            });
        }

        /// <summary>
        /// 设置默认打印机
        /// </summary>
        /// <param name="key">telegram json key</param>
        /// <param name="oj"></param>
        /// <param name="clientId"></param>
        /// <returns></returns>
        private string SetDefPrinter(string key, JObject oj, string clientId)
        {
            // A telegram without parameters.printName passes an empty string, never null, to the
            // controller.
            string printName = oj["parameters"]?["printName"]?.ToString() == null ? "" : oj["parameters"]?["printName"]?.ToString();
            // The controller's reply is sent to the client here and also returned so the caller
            // can log it.
            string msg = bpsc.SetDefPrinter(key, printName);
            //fleck ws
            var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();
            fleckWebSocketService?.SendReponse(clientId, msg, null);

            //WSS ssl socket server
            if (CachUtile.GetValue("disableWSS") == "1")
            {
                //WSS        
                var sslServer = WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();
                sslServer?.Send(clientId, msg, null);
            }
            return msg;
        }

        /// <summary>
        /// 获取版本
        /// </summary>
        /// <param name="key"></param>
        /// <param name="clientId"></param>
        /// <returns></returns>
        private string GetVersions(string key, string clientId)
        {
            // Like the other query helpers: the controller builds the reply, which is sent to
            // Fleck and, when "disableWSS" is "1", to the secure server, then returned.
            string rsp= bpsc.GetVersions(key);
            //fleck ws
            var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();
            fleckWebSocketService?.SendReponse(clientId, rsp, null);

            //WSS ssl socket server
            if (CachUtile.GetValue("disableWSS") == "1")
            {
                //WSS        
                var sslServer = WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();
                sslServer?.Send(clientId, rsp, null);
            }
            return rsp;
        }

        /// <summary>
        /// 获取设备唯一识别码
        /// </summary>
        /// <param name="key"></param>
        /// <param name="clientId"></param>
        /// <returns></returns>
        private string GetUUID(string key, string clientId)
        {
            // Same sending pattern as GetVersions, for the device identifier reply.
            string rsp= bpsc.GetUUID(key);//不会为空
                                    //fleck ws
            var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();
            fleckWebSocketService?.SendReponse(clientId, rsp, null);

            //WSS ssl socket server
            if (CachUtile.GetValue("disableWSS") == "1")
            {
                //WSS        
                var sslServer = WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();
                sslServer?.Send(clientId, rsp, null);
            }
            return rsp;
        }

        /// <summary>
        /// 获取设备序列号
        /// </summary>
        /// <param name="key"></param>
        /// <param name="clientId"></param>
        /// <returns></returns>
        private string GetUniqeSerialNum(string key, string clientId)
        {
            // Same sending pattern, for the serial number reply; GET_CPUSerialNum telegrams are
            // logged afterwards, unlike GET_Version.
            string rsp= bpsc.GetUniqeSerialNum(key);//不会为空
                                    //fleck ws
            var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();
            fleckWebSocketService?.SendReponse(clientId, rsp, null);

            //WSS ssl socket server
            if (CachUtile.GetValue("disableWSS") == "1")
            {
                //WSS        
                var sslServer = WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();
                sslServer?.Send(clientId, rsp, null);
            }
            return rsp;
        }

        /// <summary>
        /// 解码打印数据
        /// </summary>
        /// <param name="key"></param>
        /// <param name="data"></param>
        /// <param name="clientId"></param>
        /// <returns></returns>
        private string DecodePrintData(string key, string data, string clientId)
        {
            // Decodes data through the controller and sends the result to the client on the same
            // channels as the other helpers.
            string rsp= bpsc.DecodePrintdata(key, data);//不会为空
                                    //fleck ws
            var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();
            fleckWebSocketService?.SendReponse(clientId, rsp, null);

            //WSS ssl socket server
            if (CachUtile.GetValue("disableWSS") == "1")
            {
                //WSS        
                var sslServer = WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();
                sslServer?.Send(clientId, rsp, null);
            }
            return rsp;
        }

        /// <summary>
        /// 获取打印机
        /// </summary>
        /// <returns>返回打印机集合</returns>
        private string GetPrinters(string key, string clientId)
        {
            // The printer list reply is sent before being returned; GET_Printers telegrams are not
            // logged afterwards.
            string rsp= bpsc.GetPrinters(key); //不会为空
                                    //fleck ws
            var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();
            fleckWebSocketService?.SendReponse(clientId, rsp, null);

            //WSS ssl socket server
            if (CachUtile.GetValue("disableWSS") == "1")
            {
                //WSS        
                var sslServer = WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();
                sslServer.Send(clientId, rsp, null);
            }
            return rsp;
        }

        /// <summary>
        /// 打印处理任务派发
        /// </summary>
        /// <param name="key">telegram json key</param>
        /// <param name="clientId">Smartview client id</param>
        /// <param name="jsonObject">解析后的json object</param>
        /// <param name="logEntity">log info</param>
        private string PrintTaskDistribute(string key, string clientId, JObject jsonObject, ref PrintLog logEntity)
        {
            // The log entry is passed by ref so the controller can fill fields such as
            // PrinterName, which the callers read after this returns.
            var rspMsg= bpsc.PrintTaskDistribute(key, clientId, jsonObject, ref logEntity);
            //fleck ws
            var fleckWebSocketService =FleckContainer.Container.Resolve<IFleckWebSocketService>();
            // Each printing result is sent to the client as soon as it is produced, including
            // every output entry in the task path.
            fleckWebSocketService?.SendReponse(clientId, rspMsg, null);

            //WSS ssl socket server
            if (CachUtile.GetValue("disableWSS") == "1")
            {
                //WSS        
                var sslServer = WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();
                sslServer.Send(clientId, rspMsg, null);
            }
            return rspMsg;
        }

        /// <summary>
        /// 发送打印状态
        /// </summary>
        /// <param name="key"></param>
        /// <param name="status"></param>
        private void SendPrintStatus(string key, string status)
        {
            //fleck ws
            var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();

            //正常 taskID,content,key,detailinfo为空,isSuccess为true,返回成功前 三个参数为"";后三个返回具体字符串值；
            var msg = GetReponseMsg("10002", "打印请求", string.Empty, key, status, "true");
            fleckWebSocketService?.SendReponse(msg, null);
        }

        /// <summary>
        /// 返回给Smartview客户端消息
        /// </summary>
        /// <param name="code"></param>
        /// <param name="message"></param>
        /// <param name="key"></param>
        /// <param name="status"></param>
        /// <param name="isSucess"></param>
        private string GetReponseMsg(string code, string message, string content, string key, string status, string isSucess, JObject detail = null)
        {
            // The SendDomain constructor takes its arguments in a different order from this
            // method's parameters: code, success flag, message, key, status, content, detail, then
            // an empty string, so changes must keep that mapping.
            SendDomain sr = new SendDomain(code, isSucess, message, key, status, content, detail, "");
            return JsonConvert.SerializeObject(sr);
        }

        /// <summary>
        /// HTML转义字符替换
        /// </summary>
        /// <param name="inputStr"></param>
        /// <returns></returns>
        private string HtmlEscapeCharacterReplace(string inputStr)
        {
            String changedStr = inputStr;
            // Replacements run in array order, and "&amp;" comes after "&lt;" and "&gt;". So
            // "&amp;lt;" becomes "&lt;" and is not decoded again. Both "&times;" and "&divide;"
            // become plain ASCII "*" and "/".
            String[] escStr = { "&nbsp;", "&ensp;", "&emsp;", "&lt;", "&gt;", "&amp;", "&quot;", "&times;", "&divide;" };
            // Each Replace is an ordinal, case-sensitive match, so "&LT;" stays unchanged.
            // Example: "a&nbsp;&lt;b&gt;" becomes "a <b>".
            foreach (String tempStr in escStr)
            {
                switch (tempStr)
                {
                    case "&nbsp;":
                    case "&ensp;":
                    case "&emsp;":
                        changedStr = changedStr.Replace(tempStr, " ");
                        break;
                    case "&lt;":
                        changedStr = changedStr.Replace(tempStr, "<");
                        break;
                    case "&gt;":
                        changedStr = changedStr.Replace(tempStr, ">");
                        break;
                    case "&amp;":
                        changedStr = changedStr.Replace(tempStr, "&");
                        break;
                    case "&quot;":
                        changedStr = changedStr.Replace(tempStr, "\"");
                        break;
                    case "&times;":
                        changedStr = changedStr.Replace(tempStr, "*");
                        break;
                    case "&divide;":
                        changedStr = changedStr.Replace(tempStr, "/");
                        break;
                }
            }
            // Trimming also removes the leading and trailing spaces produced from "&nbsp;" and
            // similar entities.
            return changedStr.Trim();
        }
    }
}
