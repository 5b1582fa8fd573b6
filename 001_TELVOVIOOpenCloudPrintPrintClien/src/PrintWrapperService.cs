/*
 * Runs a background loop that takes telegrams from a concurrent queue, parses each one as JSON and
 * routes it by its "version" and "orderType" fields. A version-3 telegram goes to a separate
 * handler. A telegram with no orderType is checked as a task-style print request. Other telegrams
 * go to query wrappers or to print distribution. For each dequeued item the loop creates a new
 * BasePrintServiceController in the shared bpsc field and a new PrintLog entry. The private
 * wrappers call bpsc, then send the reply string to the client through the resolved Fleck
 * WebSocket service, and also through the secure WebSocketSharp server when the cached
 * "disableWSS" value is "1". Request failures become an error reply, a failed-job notification
 * published through MediatR and a log entry; failures before the request stage are only logged.
 * StopAsync affects only a loop that StartAsync has already started.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using TELVOVIO.OpenCloudPrint.PrintClient.Print;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.exception;
using Newtonsoft.Json;
using System.Linq;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using System.Diagnostics;
using TELVOVIO.OpenCloudPrint.Model;
using TELVOVIO.OpenCloudPrint.Interfaces;
using Autofac;
using TELVOVIO.OpenCloudPrint.IOC;
using System.IO;
using TELVOVIO.OpenCloudPrint.Common.Utilities;
using TELVOVIO.OpenCloudPrint.Interfaces.WebSocket;
using TELVOVIO.OpenCloudPrint.Common;
using System.IO.Compression;
using TELVOVIO.OpenCloudPrint.Interfaces.Print;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.handlers;

namespace TELVOVIO.OpenCloudPrint.PrintClient
{
    /// <summary>
    /// Producers add TelegramContext items to PrintQueue, and the task returned by StartAsync takes
    /// them out one at a time, in queue order.
    /// </summary>
    public class PrintWrapperService : IPrintWrapperService
    {
        /// <summary>
        /// The loop reads this property on every pass, so if the queue is replaced while the loop
        /// runs, later passes use the new queue.
        /// </summary>
        public ConcurrentQueue<TelegramContext> PrintQueue { get; set; }

        /// <summary>
        /// Within this class the name appears only in the stop warning. It stays
        /// PrintNames.DefaultPrinter unless the one-argument constructor sets it.
        /// </summary>
        public string PrinterName { get; set; } = PrintNames.DefaultPrinter;

        /// <summary>
        /// The base directory is absolute, so the inner Path.Combine result is rooted and the outer
        /// Combine returns it unchanged. The config path resolves to
        /// BaseDirectory\Config\log4net.config. The factory and logger are static, so all instances
        /// share them.
        /// </summary>
        private static ILogFactory log4NetFactory =  new Logging.Log4Net.Log4NetFactory(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config")), AppDescriptor.AppName);

        private static ILog logger = log4NetFactory.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The loop replaces this controller for each item. The wrapper methods and the error path
        /// all read the field, so they act on the controller of the item currently being handled.
        /// </summary>
        private BasePrintServiceController bpsc;

        /// <summary>
        /// Null until StartAsync creates it; StopAsync cancels and disposes it.
        /// </summary>
        private CancellationTokenSource CancellationTokenSource;

        public PrintWrapperService()
        {
            PrintQueue = new ConcurrentQueue<TelegramContext>();
        }

        public PrintWrapperService(string printerName)
        {
            PrinterName = printerName;
            PrintQueue = new ConcurrentQueue<TelegramContext>();
        }

        /// <summary>
        /// The returned task polls the queue instead of blocking on it. An item that arrives while
        /// the queue is idle waits at most about the 100 ms sleep before it is picked up.
        /// </summary>
        public Task StartAsync()
        {

            CancellationTokenSource = new CancellationTokenSource();

            var token = CancellationTokenSource.Token;
            // Calling Cancel runs this callback, which writes the stop warning that includes
            // PrinterName.
            token.Register(() =>
            {
                logger.Warn($"{PrinterName} PrintWrapperService Stopped!");
            });

            // The token passed to StartNew only stops the task from starting if it is already
            // cancelled. After that, the loop checks cancellation once at the top of each pass, so
            // a stop takes effect only after the current item finishes or the current 100 ms sleep
            // ends.
            return Task.Factory.StartNew(() =>
            {
                while (!CancellationTokenSource.IsCancellationRequested)
                {
                    // These start empty on every pass so the catch blocks and the logging switch
                    // can read them even if an exception comes early. If a failure happens before
                    // orderType is read, it stays "", and the error-code switch falls to its
                    // default branch.
                    var client_id = "";
                    var telegramId = "";
                    var key = "";
                    string orderType = "";

                    string msg = "";

                    PrintLog logEntity = null;

                    if (PrintQueue.Count > 0)
                    {
                        try
                        {
                            SettingUtil.DebugLogRecord("Task Dequeue Start ...");

                            // A new controller per item keeps jDetails, jErrors, RequestDataCount
                            // and response_status from the previous telegram out of this
                            // telegram's reply and log.
                            bpsc = new BasePrintServiceController();

                            logEntity = new PrintLog();

                            TelegramContext tgCtx = null;

                            // The one consumer loop checks Count first, so TryDequeue normally
                            // succeeds. On failure the exception reaches the outer catch and the
                            // item is logged and dropped without a reply.
                            if (!PrintQueue.TryDequeue(out tgCtx) || tgCtx == null)
                            {
                                logger.Error($"Print queue dequeue error:{tgCtx}");

                                throw new PrintException(ReponseCode.JDE0000001);
                            }

                            SettingUtil.DebugLogRecord("Task Dequeue...");

                            client_id = tgCtx.ClientId;
                            // The receive time comes from the context's RequestTime, not from the
                            // moment of dequeue.
                            logEntity.ReceiveTime = DateTimeUtil.ConvertDateTimeToLong(tgCtx.RequestTime);

                            logEntity.SessionID = client_id;
                            logEntity.UUID = AppManagementInfo.GetUUID();

                            #region 参数校验

                            var tg = tgCtx.Telegram;

                            telegramId = tgCtx.TelegramId;

                            logEntity.TelegramContent = tg;

                            // Telegram 参数验证
                            if (String.IsNullOrEmpty(tg) || tg.Equals("undefined"))
                            {                                
                                logger.Error($"Telegram is null.{tg}");

                                // This throws before the inner try, so it reaches the outer catch.
                                // There it is only logged: no reply goes to the client and no
                                // smart log entry is sent.
                                throw new PrintException(ReponseCode.JDE0000003, tg);
                            }

                            // A telegram that is not valid JSON, or whose top level is an array or
                            // a scalar, throws here. The outer catch logs it and ends the iteration
                            // with no reply.
                            JObject jo = (JObject)JsonConvert.DeserializeObject(tg);

                            // The value is compared as a string. A JSON number 3 and a string "3"
                            // both become "3", but "3.0" does not match and goes on to the older
                            // path.
                            string apiversion = jo["version"]?.ToString();

                            //3.0以上版本
                            if (apiversion == "3")
                            {
                                // The handler receives the log entry and runs the whole request
                                // itself.
                                PrintTelegramV3Handler handler = new PrintTelegramV3Handler(jo,client_id);
                                handler.logEntity = logEntity;
                                handler.WebsocketServiceRun();
                                // continue skips the Stopwatch, the error reply and the smart-log
                                // step below, so for version 3 the handler alone decides what is
                                // replied and logged. The loop also skips the sleep and checks the
                                // queue again at once.
                                continue;
                            }

                            #endregion

                            msg = "";

                            var sw = new Stopwatch();

                            try
                            {
                                sw.Start();

                                key = jo["key"]?.ToString();

                                // When the telegram has no key, a fallback is built from a
                                // 32-character hex GUID plus a 17-digit local timestamp, 49
                                // characters in all. This key is then used in log lines, replies
                                // and the failed-job notice.
                                key = !string.IsNullOrEmpty(key) ? key : Guid.NewGuid().ToString("N") + DateTime.Now.ToString("yyyyMMddHHmmssfff");

                                logger.Info($"Task [{telegramId}=>{key}] begin init.");

                                logEntity.Key = key;

                                orderType = jo["orderType"]?.ToString();

                                // An empty orderType is accepted only as a task-style request that
                                // carries operator, appKey, taskID and outputConfig. Anything else
                                // goes to the unrecognizable branch below.
                                if (string.IsNullOrEmpty(orderType))
                                {
                                    #region V3 api

                                    var taskID = jo["taskID"]?.ToString();

                                    var pin = jo["pin"]?.ToString();

                                    var ops = jo["operator"]?.ToString();

                                    var appKey = jo["appKey"]?.ToString();

                                    var templateCode = jo["templateCode"]?.ToString();

                                    var outputConfig = jo["outputConfig"];

                                    var printData = jo["printData"];

                                    //以下是必现的。
                                    if (!string.IsNullOrEmpty(ops) && !string.IsNullOrEmpty(appKey) && !string.IsNullOrEmpty(taskID) && outputConfig != null)
                                    {
                                        // Each missing field adds a name with a leading comma.
                                        // Missing templateCode and printData give
                                        // ",templateCode,printData", which the 401 branch of the
                                        // catch formats into its message.
                                        var needField = "";

                                        #region 输出配置参数验证

                                        try
                                        {

                                            if (string.IsNullOrEmpty(templateCode))
                                            {
                                                needField += ",templateCode";
                                            }

                                            if (printData == null)
                                            {
                                                needField += ",printData";
                                            }

                                            if (outputConfig == null)
                                            {
                                                needField += ",outputConfig";
                                            }

                                            //基本验证
                                            if (!string.IsNullOrEmpty(needField))
                                            {
                                                // The exception message works as a signal. The catch
                                                // below matches the text "401" to pick code 401, and
                                                // any other message gets code 500.
                                                throw new Exception("401");
                                            }

                                            // Only items whose outputType is "0" are printed;
                                            // other output types are passed over. The taskID is
                                            // used as the key for each item. msg is overwritten on
                                            // every printed item, so only the last reply is kept
                                            // for logging.
                                            foreach (var outputItem in outputConfig)
                                            {
                                                var outputType = outputItem["outputType"]?.ToString();

                                                switch (outputType)
                                                {
                                                    case "0":
                                                        {
                                                            var printName = outputItem["printerName"]?.ToString();

                                                            // Parsing tg again gives each output item its own
                                                            // object. Replacing outputConfig therefore does not
                                                            // touch jo, while jo's own outputConfig is the
                                                            // collection being iterated.
                                                            var cbOutputItem = (JObject)JsonConvert.DeserializeObject(tg);

                                                            cbOutputItem["outputConfig"] = outputItem;

                                                            msg = PrintTaskDistribute(taskID, client_id, cbOutputItem, ref logEntity);
                                                        }
                                                        break;
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // This reply carries only taskID, code and msg and is
                                            // built directly, not through bpsc. The catch does not
                                            // rethrow, so the outer error path never runs for
                                            // these failures. The logging switch still runs
                                            // afterwards, using whatever response_status bpsc
                                            // holds.
                                            int code = 500;

                                            string message = e.Message;

                                            switch (message)
                                            {
                                                case "401":
                                                    code = 401;
                                                    message = string.Format(ReponseCodeV3Internal.ResponseMessageByCode(401), needField);
                                                    break;
                                                default:
                                                    message = ReponseCodeV3Internal.ResponseMessageByCode(500);
                                                    break;
                                            }
                                            logger.Error($"RCV3:{e.Message}");

                                            var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();

                                            ISecureWebSocketSharpServer wsServer = null;

                                            // The secure server is resolved and sent to only when
                                            // the cached "disableWSS" value equals "1". Otherwise
                                            // only the Fleck service receives the reply.
                                            if (CachUtile.GetValue("disableWSS") == "1")
                                            {
                                                wsServer = WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();
                                            }

                                            var repData = new JObject();
                                            repData["taskID"] = taskID;
                                            repData["code"] = code;
                                            repData["msg"] = message;

                                            msg = repData.ToString();

                                            fleckWebSocketService?.SendReponse(client_id, msg);

                                            wsServer?.Send(client_id, msg);
                                        }

                                        #endregion
                                    }
                                    // 未知类型错误
                                    else
                                    {
                                        logger.Error("Telegram is unrecognizable.");

                                        // The status is set before the throw. The catch below
                                        // still builds the error reply, and because orderType is
                                        // empty there, the error code it picks is "2".
                                        bpsc.response_status = PrintTypes.RETURN_ERROR_NOORDERTYPE;

                                        throw new PrintException(ReponseCode.JDE0000002, "orderType");
                                    }
                                    #endregion
                                }
                                else
                                {
                                    // Records which order type this log entry belongs to. The
                                    // value is also used later to decide whether the entry is sent
                                    // at all.
                                    logEntity.TelegramType = orderType;

                                    // Query types reply right away through their wrappers.
                                    // PreView, PreViewMulti and every unlisted type go through
                                    // PrintTaskDistribute. Only the default branch may also follow
                                    // up with a printer-status query.
                                    switch (orderType)
                                    {                                    
                                        case PrintTypes.PrinterList:
                                            msg = GetPrinters(key, tgCtx.ClientId);
                                            break;
                                        case PrintTypes.VersionCheck:
                                            msg = GetVersions(key, tgCtx.ClientId);
                                            break;
                                        case "GET_UUID":
                                            msg = GetUUID(key, tgCtx.ClientId);
                                            break;
                                        case PrintTypes.SetDefaultPrinter:
                                            msg = SetDefPrinter(key, jo, tgCtx.ClientId);
                                            break;
                                        case "GET_CPUSerialNum":
                                            msg = GetUniqeSerialNum(key, tgCtx.ClientId);
                                            break;
                                        case PrintTypes.PreView:
                                        case PrintTypes.PreViewMulti:
                                            msg = PrintTaskDistribute(key, client_id, jo, ref logEntity);
                                            break;
                                        default:
                                            msg = PrintTaskDistribute(key, client_id, jo, ref logEntity);

                                            if (CachUtile.GetValue("getPrinterStatus") == "1")
                                            {
                                                // logEntity is passed by ref to PrintTaskDistribute,
                                                // so PrinterName here is whatever that call left on
                                                // the entry. The status query runs on its own task
                                                // and sends its own reply.
                                                TryGetPrinterStatus(logEntity.PrinterName, key, client_id, msg);
                                            }

                                            break;
                                    }
                                }

                                sw.Stop();

                                // Duration is recorded only when the request completes without an
                                // exception; the error path leaves it unset.
                                logEntity.Duration = sw.ElapsedMilliseconds;

                            }
                            catch (Exception ex)
                            {
                                // ErrorForPrintStatus maps the exception message to an error
                                // model. When a model is found, its user-facing text replaces the
                                // raw exception message in the reply.
                                var returnErrorModel = ErrorMessageProcess.ErrorForPrintStatus(ex.Message);

                                var rspMsg = ex.Message ?? "";

                                if (returnErrorModel != null)
                                {
                                    rspMsg = returnErrorModel.RspToUserMsg;                                
                                }
                                
                                logger.Error($"{ex.Message}");

                                // The error code depends on orderType. PrinterList gives "6",
                                // PreView "8", PreViewMulti "9", VersionCheck "10005",
                                // SetDefaultPrinter "10004", and everything else, including an
                                // empty orderType, gives "2".
                                var errorCode = "2";

                                switch (orderType)
                                {
                                    case PrintTypes.PrinterList:
                                        errorCode = "6";
                                        break;
                                    case PrintTypes.PreView:
                                        errorCode = "8";
                                        break;
                                    case PrintTypes.PreViewMulti:
                                        errorCode = "9";
                                        break;
                                    case PrintTypes.VersionCheck:
                                        errorCode = "10005";
                                        break;
                                    case PrintTypes.SetDefaultPrinter:
                                        errorCode = "10004";
                                        break;
                                    default:
                                        errorCode = "2";
                                        break;
                                }

                                var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();

                                ISecureWebSocketSharpServer wsServer = null;

                                if (CachUtile.GetValue("disableWSS") == "1")
                                {
                                    wsServer = WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();
                                }

                                // Keys are added only when missing, so details the controller
                                // already recorded during the failed call are kept. The "total"
                                // entry is RequestDataCount followed by "-0": five requested items
                                // give "5-0".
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
                                    bpsc.jDetails.Add("info", rspMsg);
                                }

                                // ex.ToString() stores the exception type, the message and the
                                // stack trace in the log entry, not just the message.
                                logEntity.ErrorMessage = ex.ToString();

                                // The reply is built by the controller with the success flag
                                // "false" and the collected jDetails, then sent on both channels
                                // like a normal reply.
                                msg = bpsc.GetReponseMsg(errorCode, rspMsg, PrintTypes.ResponseMessageByCode(returnErrorModel.ReturnErrorCode), key, returnErrorModel.ReturnErrorCode, "false", detail: bpsc.jDetails);

                                fleckWebSocketService?.SendReponse(client_id,msg);

                                wsServer?.Send(client_id, msg);

                                // The controller's PJN object is filled with the key, the failure
                                // note, the failed status and the current time, then published
                                // through MediatR so other handlers learn of the failed job.
                                var mediator = MediatorContainer.MediatRContainer.Container.Resolve<MediatR.IMediator>();

                                bpsc.PJN.JobID = key;

                                bpsc.PJN.Note = PrintTypes.ResponseMessageByCode(returnErrorModel.ReturnErrorCode);

                                bpsc.PJN.Status = (int)JDCloudPrintJobStatus.Failed;

                                bpsc.PJN.CreateTime = DateTime.Now;

                                bpsc.response_status = returnErrorModel.ReturnErrorCode;

                                mediator?.Publish(bpsc.PJN);

                            }

                            // No smart-log entry is sent for VersionCheck, PrinterList and
                            // SetDefaultPrinter. GET_UUID, GET_CPUSerialNum, previews, prints and
                            // task-style requests are all logged.
                            switch (orderType)
                            {
                                case PrintTypes.VersionCheck:
                                case PrintTypes.PrinterList:
                                case PrintTypes.SetDefaultPrinter:
                                    break;
                                default:
                                    logEntity.PrintStatus = bpsc.response_status;

                                    logEntity.TotalPrintCount = bpsc.RequestDataCount;

                                    //截取图片信息
                                    if (!string.IsNullOrEmpty(msg))
                                    {
                                        // msg must be a JSON object here. If it is not,
                                        // JObject.Parse throws into the outer catch and this
                                        // item's log entry is not sent.
                                        var jsonObj = JObject.Parse(msg);

                                        // When the reply code is "8" or "9", the content and
                                        // detailinfo.imgdata fields are replaced with a short
                                        // placeholder, so the log entry does not carry the image
                                        // payload.
                                        if (jsonObj["code"]?.ToString() == "8" || jsonObj["code"]?.ToString() == "9")
                                        {
                                            jsonObj["content"] = "base64 image data ...";
                                            jsonObj["detailinfo"]["imgdata"] = "base64 image data ...";
                                        }

                                        logEntity.PrintMessage = jsonObj;
                                    }

                                    // A new SmartlogService is created for each logged item.
                                    var smartlogService = new SmartlogService();

                                    smartlogService.SendLog(logEntity);

                                    break;
                            }
                            
                        }
                        catch (System.Exception ex)
                        {
                            // This is the last stop for errors that escape the request-level
                            // catch, such as dequeue, telegram or parse failures. Nothing is sent
                            // to the client, and the loop goes on with the next item.
                            logger.Error($"打印出错:{ex.Message}", ex);
                        }
                    }
                    else
                    {
                        // Sleeping only when the queue is empty sets the polling interval; without
                        // it the loop would spin at full CPU.
                        Thread.Sleep(100);
                    }
                }

            }, CancellationTokenSource.Token);
        }

        /// <summary>
        /// The work runs on a thread-pool task. If StartAsync was never called, it returns without
        /// doing anything. Cancel runs the registered warning callback before Dispose is called.
        /// </summary>
        public Task StopAsync()
        {
             return Task.Factory.StartNew(() =>
             {
                 if (CancellationTokenSource == null)
                 { 
                      return;
                 }

                 CancellationTokenSource?.Cancel();

                 CancellationTokenSource?.Dispose();
             });            
        }   

        /// <summary>
        /// The cached printer list is split on commas and compared exactly, with case and spaces
        /// kept. With a cached "A, B", the name "B" does not match " B" and is replaced by the
        /// default printer. An empty or null name also becomes the default.
        /// </summary>
        private void ValidPrinterName(ref string printer)
        {
            if (!string.IsNullOrEmpty(printer))
            {
                string[] printsername = CachUtile.GetDic(CommonFileds.PRINTERS).Split(',');

                if (!printsername.Contains(printer))
                {
                    var errMsg = "Appoint [" + printer + "] not exist，use default printer [" + PrintNames.DefaultPrinter + "] ";

                    logger.Info(errMsg);

                    printer = PrintNames.DefaultPrinter;
                }
            }
            else
            {
                var errMsg = "Appoint no printer，use default printer [" + PrintNames.DefaultPrinter + "] ";

                logger.Info(errMsg);

                printer = PrintNames.DefaultPrinter;
            }
        }

        /// <summary>
        /// 获取打印机状态
        /// </summary>
        /// <param name="printer"></param>
        public void TryGetPrinterStatus(string printer, string document, string clientId, string reponse)
        {
            // The task is started and not awaited, so the caller returns at once. The status reply
            // reaches the client later, on the Fleck channel and, when "disableWSS" is "1", on the
            // secure server as well.
            Task.Factory.StartNew(() => {

                var reStatus = bpsc.TryGetPrinterStatus(printer, document, reponse);


                var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();

                fleckWebSocketService?.SendReponse(clientId, reStatus);


                if (CachUtile.GetValue("disableWSS") == "1")
                {
                    ISecureWebSocketSharpServer wsServer = null;

                    wsServer = wsServer ?? WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();

                    wsServer?.Send(clientId, reStatus);
                }
            });
        }

        /// <summary>
        /// 设置默认打印机
        /// </summary>
        /// <param name="key"></param>
        /// <param name="oj"></param>
        /// <param name="clientId"></param>
        /// <returns></returns>
        private String SetDefPrinter(string key, JObject oj, string clientId)
        {
            // If either "parameters" or its "printName" entry is missing, the name becomes ""
            // before it is passed to the controller.
            var printerName = oj["parameters"]?["printName"]?.ToString() == null ? "" : oj["parameters"]?["printName"]?.ToString();

            // The controller's reply is sent here and also returned to the loop as msg. The loop
            // does not log it, because SetDefaultPrinter is excluded from smart logging.
            var ret = bpsc.SetDefPrinter(key, printerName);


            var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();

            fleckWebSocketService?.SendReponse(clientId, ret);

            if (CachUtile.GetValue("disableWSS") == "1")
            {
                ISecureWebSocketSharpServer wsServer = null;

                wsServer = wsServer ?? WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();

                wsServer?.Send(clientId, ret);
            }
            return ret;
        }

        /// <summary>
        /// 获取打印客户端版本
        /// </summary>
        /// <returns></returns>
        private String GetVersions(string key, string clientId)
        {
            // Uses the same reply-and-send pattern as SetDefPrinter, with the version reply built
            // by bpsc from the key alone.
            var ret = bpsc.GetVersions(key);

            var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();

            fleckWebSocketService?.SendReponse(clientId, ret);

            if (CachUtile.GetValue("disableWSS") == "1")
            {
                ISecureWebSocketSharpServer wsServer = null;

                wsServer = wsServer ?? WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();

                wsServer?.Send(clientId, ret);
            }

            return ret;
        }

        /// <summary>
        /// 远程获取服务器UUID值
        /// </summary>
        /// <returns></returns>
        private String GetUUID(string key, string clientId)
        {
            // The UUID reply comes from bpsc, and the loop sends it to the smart log because
            // GET_UUID is not in the logging exclusion list.
            var ret = bpsc.GetUUID(key);

            var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();

            fleckWebSocketService?.SendReponse(clientId, ret);

            if (CachUtile.GetValue("disableWSS") == "1")
            {
                ISecureWebSocketSharpServer wsServer = null;

                wsServer = wsServer ?? WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();

                wsServer?.Send(clientId, ret);
            }

            return ret;
        }

        /// <summary>
        /// 获取唯一功能码
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private String GetUniqeSerialNum(string key, string clientId)
        {
            // The serial-number reply is built by bpsc and goes through the same two channels as
            // the other query replies.
            var ret = bpsc.GetUniqeSerialNum(key);

            var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();

            fleckWebSocketService?.SendReponse(clientId, ret);

            if (CachUtile.GetValue("disableWSS") == "1")
            {
                ISecureWebSocketSharpServer wsServer = null;

                wsServer = wsServer ?? WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();

                wsServer?.Send(clientId, ret);
            }

            return ret;
        }


        /// <summary>
        /// 解密打印数据
        /// </summary>
        /// <param name="key"></param>
        /// <param name="data"></param>
        /// <param name="clientId"></param>
        /// <returns></returns>
        private String DecodePrintData(string key, string data, string clientId)
        {
            // The controller decodes the data with the given key. The result is sent to the client
            // on the same channels and returned to the caller.
            var ret = bpsc.DecodePrintdata(key, data);

            var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();

            fleckWebSocketService?.SendReponse(clientId, ret);

            if (CachUtile.GetValue("disableWSS") == "1")
            {
                ISecureWebSocketSharpServer wsServer = null;

                wsServer = wsServer ?? WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();

                wsServer?.Send(clientId, ret);
            }
            return ret;
        }

        /// <summary>
        /// 获取打印机列表
        /// </summary>
        /// <returns></returns>
        private String GetPrinters(string key, string clientId)
        {
            // The printer-list reply is sent here. If an error occurs, the loop's catch uses error
            // code "6" for this order type.
            var ret = bpsc.GetPrinters(key);

            var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();

            fleckWebSocketService?.SendReponse(clientId, ret);

            if (CachUtile.GetValue("disableWSS") == "1")
            {
                ISecureWebSocketSharpServer wsServer = null;

                wsServer = wsServer ?? WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();

                wsServer.Send(clientId, ret);
            }
            return ret;
        }

        /// <summary>
        /// 打印任务执行消息发送
        /// </summary>
        /// <param name="key"></param>
        /// <param name="clientId"></param>
        /// <param name="jsonObject"></param>
        /// <param name="logEntity"></param>
        /// <returns></returns>
        private String PrintTaskDistribute(string key, string clientId, JObject jsonObject, ref PrintLog logEntity)
        {
            // logEntity is passed by ref so the controller can fill print fields on the shared
            // entry. The reply is sent to the client here, and the loop keeps the returned copy
            // for status checks and logging.
            var ret = bpsc.PrintTaskDistribute(key, clientId, jsonObject, ref logEntity);

            var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();

            fleckWebSocketService?.SendReponse(clientId, ret);

            if (CachUtile.GetValue("disableWSS") == "1")
            {
                ISecureWebSocketSharpServer wsServer = WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();

                wsServer.Send(clientId, ret);
            }
            return ret;
        }


        /// <summary>
        /// 发送打印状态
        /// </summary>
        /// <param name="key"></param>
        /// <param name="status"></param>
        private void SendPrintStatus(string key, string status)
        {
            // The reply uses code "10002", the text "打印请求" and the success flag "true", with the
            // caller's print status. It goes only through the Fleck service, using the overload
            // that takes no client id.
            var msg = GetReponseMsg("10002", "打印请求", string.Empty, key, status, "true");

            var fleckWebSocketService = FleckContainer.Container.Resolve<IFleckWebSocketService>();

            if (fleckWebSocketService == null)
                return;

            fleckWebSocketService.SendReponse(msg);

        }


        /// <summary>
        /// 统一返回值给客户端
        /// </summary>
        /// <param name="code">状态码</param>
        /// <param name="message">错误内容</param>
        /// <param name="content">图片内容</param>
        /// <param name="key"></param>
        /// <param name="status">打印状态0：正在打印、1：打印错误、2：打印成功</param>
        /// <param name="isSucess">是否成功</param>
        /// <returns></returns>
        private string GetReponseMsg(string code, string message, string content, string key, string status, string isSucess, JObject detail = null)
        {
            // SendDomain receives its arguments in a different order from this method's
            // parameters: code, success flag, message, key, status, content, detail, then an empty
            // string. The object is serialized with Json.NET.
            var sendDomain = new SendDomain(code,
                                               isSucess,
                                               message,
                                               key,
                                               status,
                                               content,
                                               detail,
                                               "");

            return JsonConvert.SerializeObject(sendDomain);


        }

        /// <summary>
        /// HTML转义字符转换成正常字符显示
        /// </summary>
        /// <param name="inputStr">待转化的html</param>
        private string HtmlEscapeCharacterReplace(string inputStr)
        {
            // Replacements run in array order, so "&amp;" is decoded after "&lt;" and "&gt;". That
            // makes this a single-level decode: "&amp;lt;" becomes "&lt;", not "<". "&times;" and
            // "&divide;" become the ASCII "*" and "/". The final Trim also removes any spaces that
            // "&nbsp;", "&ensp;" or "&emsp;" produced at either end.
            string outStr = inputStr;
            //C#支持的转义字符
            string[] tc = new string[] {"&nbsp;","&ensp;","&emsp;","&lt;","&gt;","&amp;","&quot;","&times;","&divide;"};
            foreach (string s in tc)
            {
                // continue inside the switch moves on to the next entry of tc. Every entry has a
                // case, so the default branch is never reached.
                switch (s)
                {
                    case "&nbsp;":
                    case "&ensp;":
                    case "&emsp;":
                        outStr = outStr.Replace(s, " ");
                        continue;
                    case "&lt;":
                        outStr = outStr.Replace(s, "<");
                        continue;
                    case "&gt;":
                        outStr = outStr.Replace(s, ">");
                        continue;
                    case "&amp;":
                        outStr = outStr.Replace(s, "&");
                        continue;   
                    case "&quot;":
                        outStr = outStr.Replace(s, "\"");
                        continue;
                    case "&times;":
                        outStr = outStr.Replace(s, "*");
                        continue;
                    case "&divide;":
                        outStr = outStr.Replace(s, "/");
                        continue;
                    default:
                        break;
                }
            }       
            return outStr.Trim();
        }

    }
}
