/*
 * Executes one version-3 command telegram and builds its reply. Run validates cmd and requestId,
 * lower-cases cmd and dispatches it: query and cache commands go through CommonServiceImpl,
 * fileprint through FilePrintHandler, and print and pre_view through PrintTaskHandler. Each path
 * fills pre with a code, a message and optional detail. The print paths publish job notifications
 * through MediatR in finally blocks, and any exception is turned into a V3 error code and message
 * instead of escaping. The caller must assign logEntity before either entry point, because Run
 * writes to it first.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using TELVOVIO.OpenCloudPrint.Model;
using TELVOVIO.OpenCloudPrint.PrintClient.Common.Utiles;
using TELVOVIO.OpenCloudPrint.PrintClient.Properties;
using System.Net.Sockets;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Common.Utilities;
using Autofac;
using TELVOVIO.OpenCloudPrint.Interfaces.WebSocket;
using TELVOVIO.OpenCloudPrint.IOC;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using TELVOVIO.OpenCloudPrint.Interfaces;
using System.Reflection;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.impl;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.exception;
using Microsoft.Owin.Hosting;
using System.Net.Http;
using TELVOVIO.OpenCloudPrint.Mediator;
using MediatR;
using TELVOVIO.OpenCloudPrint.Common;
using System.Diagnostics;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.handlers
{
    public class PrintTelegramV3Handler
    {
        /// <summary>
        /// log日志
        /// </summary>
        private static ILogFactory log4NetFactory = new TELVOVIO.OpenCloudPrint.Logging.Log4Net.Log4NetFactory(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config")), AppDescriptor.AppName);

        /// <summary>
        /// Shared by all instances and created once from the log4net configuration in the
        /// application's Config folder.
        /// </summary>
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The incoming telegram; the fileprint branch rewrites its task node before the telegram
        /// is logged.
        /// </summary>
        private JObject handleTelegram;

        private string _sessionId;

        /// <summary>
        /// The reply object. It starts as a fresh entity, and the common commands replace it with
        /// the one their service filled.
        /// </summary>
        public PrintResultEntity pre { get; set; }

        public PrintLog logEntity { get; set; }

        /// <summary>
        /// Print outcome. fileprint stores a PrintJobStatus value here for its notification. print
        /// and pre_view store -1 when every document failed, 0 on success, or the number of failed
        /// documents; the switch after dispatch turns that value into a reply code.
        /// </summary>
        private int printStatus = 0;

        public PrintTelegramV3Handler(JObject telegram, string sessionId)
        {
            handleTelegram = telegram;
            _sessionId = sessionId;
            pre = new PrintResultEntity();
        }
        /// <summary>
        /// 同步执行打印操作+日志
        /// </summary>
        private void Run()
        {
            // Timing covers validation, dispatch and error handling; the elapsed milliseconds go
            // into the log entry.
            Stopwatch stw = new Stopwatch();
            stw.Start();
            var cmd = string.Empty;
            var requestId = string.Empty;
            try
            {
                cmd = handleTelegram["cmd"]?.ToString();
                requestId = handleTelegram["requestId"]?.ToString();
                // The log fields are set before validation, so even a rejected telegram is logged
                // with its key and type.
                logEntity.Key = requestId; logEntity.TelegramType = cmd; logEntity.TelegramVersion = "3";
                // A missing field raises JDE0000002 with the field name. The outer catch turns
                // that into the reply instead of throwing to the caller.
                if (string.IsNullOrEmpty(cmd))
                {
                    throw new PrintException("JDE0000002", "cmd");
                }
                if (string.IsNullOrEmpty(requestId))
                {
                    throw new PrintException("JDE0000002", "requestId");
                }
                // Lower-casing makes matching case-insensitive: "Print" and "PRINT" both reach the
                // print branch, and the logging switch at the end sees the same lowered value.
                cmd = cmd.ToLower();
                var cs = new CommonServiceImpl(this.pre);
                pre.cmd = cmd;
                pre.requestId = requestId;
                // Success is preset, so the common branches leave it unless their service changes
                // it; the print branches overwrite it from their counts.
                pre.code = "1000";
                pre.message = "成功";
                logger.Info($"Execute command:{cmd}");
                switch (cmd)
                {
                    /**
                     * Common Processing
                     */
                    case "get_printers":
                        #region Get Printers
                        cs.GetPrinters();
                        // cs.Pre is copied back so the reply is whatever object the service
                        // filled.
                        this.pre = cs.Pre;
                        #endregion
                        break;
                    case "get_version":
                        #region Get Version
                        cs.GetAppVersion();
                        this.pre = cs.Pre;
                        #endregion
                        break;
                    case "get_uuid":
                        #region Get uuid
                        cs.GetUUID();
                        this.pre = cs.Pre;
                        #endregion
                        break;
                    case "get_cpuserialnum":
                        #region Get CpuSerialNum
                        cs.GetUniqeSerialNum();
                        this.pre = cs.Pre;
                        #endregion
                        break;
                    case "clear_cache":
                        #region Clear cache
                        cs.ClearCache();
                        this.pre = cs.Pre;
                        #endregion
                        break;
                    case "set_cache_realtime":
                        #region Set cache real time
                        cs.SetCacheRealtime();
                        this.pre = cs.Pre;
                        #endregion
                        break;
                    case "set_cache_latest":
                        #region Set cache latest
                        cs.SetCacheLatest();
                        this.pre = cs.Pre;
                        #endregion
                        break;
                    /**
                 * 文件打印指令--是
                 */
                    case "fileprint":
                        #region Filetype print
                        var fpTaskEntity = JsonConvert.DeserializeObject<PrintTaskEntity>(handleTelegram["task"]?.ToString());

                        var fpTask = new FilePrintHandler(fpTaskEntity);
                        try
                        {
                            fpTask.logEntity = logEntity;
                            #region print process
                            var result = fpTask.FileTaskDispath();
                            // The outcome comes from the counts. Zero errors with at least one
                            // print is full success. Five printed with two errors is partial
                            // success (1001). Five printed with five errors, or nothing printed at
                            // all, takes the last error code mapped to its V3 code and message.
                            if (fpTask.PdfPrintErrorCount == 0 && fpTask.PdfPrintCount > 0)
                            {
                                pre.code = "1000";
                                pre.message = "全部成功";
                                printStatus = (int)PrintJobStatus.PrintSuccessH;
                            }
                            else if (fpTask.PdfPrintCount != fpTask.PdfPrintErrorCount && fpTask.PdfPrintErrorCount > 0)
                            {
                                pre.code = "1001";
                                pre.message = $"部分成功,失败{fpTask.PdfPrintErrorCount}条";
                                printStatus = (int)PrintJobStatus.PrintPartialError;
                            }
                            else
                            {
                                pre.code = fpTask.LastErrorCode;
                                var errorForPrintStatus = ErrorMessageProcess.ErrorForPrintStatus(pre.code);
                                pre.code = errorForPrintStatus.ReturnErrorCodeV3;
                                pre.message = errorForPrintStatus.PrintErrorMessage;
                                printStatus = (int)PrintJobStatus.PrintFailureH;
                            }
                            pre.detail = JObject.Parse(result);
                            logEntity = fpTask.logEntity;
                            // Base64 document payloads are replaced by a placeholder and the task
                            // node is rewritten, so the logged telegram content carries no file
                            // data. With no documents, the content is not set here.
                            if (fpTaskEntity.documents.Count > 0)
                            {
                                foreach (var doc in fpTaskEntity.documents)
                                {
                                    if (doc.fileSrcMode == "base64")
                                        doc.fileSrcData = "……";
                                }
                                handleTelegram["task"] = JObject.Parse(JsonConvert.SerializeObject(fpTaskEntity));
                                logEntity.TelegramContent = JsonConvert.SerializeObject(handleTelegram);
                            }
                            #endregion
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                        finally
                        {
                            // The notification goes out whether dispatch succeeded or threw, using
                            // whatever printStatus and counts had been reached.
                            var jobPublish = MediatorContainer.MediatRContainer.Container.Resolve<IMediator>();
                            var notification = new PrintJobNotification
                            {
                                JobID = pre.requestId,
                                Status = printStatus,
                                PrintName = logEntity.PrinterName,
                                Num = fpTask.PdfPrintCount,
                                Version = (int)TelegramVersion.V3,
                                Note = "PDF Print",
                                CreateTime = DateTimeUtil.ConvertLongToDateTime(logEntity.ReceiveTime),
                                UpdateTime = DateTime.Now
                            };
                            jobPublish?.Publish(notification);
                        }
                        #endregion
                        break;
                    /**
                 * 本地打印指令--是
                 */
                    case "pre_view":
                    case "print":
                        #region Local print
                        var pTaskEntity = JsonConvert.DeserializeObject<PrintTaskEntity>(handleTelegram["task"]?.ToString());

                        // callSystem and operater are required for both template printing and
                        // preview.
                        if (string.IsNullOrEmpty(pTaskEntity.callSystem))
                        {
                            throw new PrintException("JDE0000002", "callSystem");
                        }
                        if (string.IsNullOrEmpty(pTaskEntity.operater))
                        {
                            throw new PrintException("JDE0000002", "operater");
                        }

                        // The document limit comes from configuration, and a missing or
                        // unparseable value leaves 200. With that default, 201 documents are
                        // rejected with JDE0000004 before any printing starts.
                        int limit = 200;
                        try { limit = Convert.ToInt32(ConfigurationUtil.printDocumentsLimit ?? "200"); } catch (Exception er) { }
                        if (pTaskEntity.documents.Count > limit)
                        {
                            throw new PrintException("JDE0000004");
                        }

                        var tTask = new PrintTaskHandler(pTaskEntity, requestId);
                        tTask.printType = cmd;
                        try
                        {
                            tTask.PJN.JobID = requestId;
                            tTask.PJN.Status = (int)PrintJobStatus.Printing;
                            tTask.PJN.Version = (int)TelegramVersion.V3;
                            tTask.PJN.CreateTime = DateTime.Now;
                            tTask.logEntity = logEntity;
                            #region 帐票打印指令
                            pre.detail = JObject.Parse(tTask.TaskDispatch());
                            // When every document failed, printStatus is -1. When some failed, the
                            // count is stored: 3 failures out of 10 give printStatus 3 and a note
                            // of 3 failures. No failures, including an empty document list, count
                            // as success.
                            if (tTask.errorPrintCount > 0 && tTask.errorPrintCount == pTaskEntity.documents.Count)
                            {
                                printStatus = -1;
                                tTask.PJN.Status = (int)PrintJobStatus.PrintFailureH;
                            }
                            else if (tTask.errorPrintCount > 0 && tTask.errorPrintCount != pTaskEntity.documents.Count)
                            {
                                printStatus = tTask.errorPrintCount;
                                tTask.PJN.Note = $"失败{printStatus}条";
                                tTask.PJN.Status = (int)PrintJobStatus.PrintPartialError;
                            }
                            else
                            {
                                tTask.PJN.Status = (int)PrintJobStatus.PrintSuccessH;
                            }
                            logEntity = tTask.logEntity;
                            #endregion
                        }
                        catch (Exception er)
                        {
                            tTask.PJN.Status = (int)PrintJobStatus.PrintFailureH;
                            // Exceptions whose message starts with JDE already carry an error code
                            // and are rethrown. Anything else is wrapped as JDEx000000 so the
                            // outer catch can map it.
                            if (er.Message.StartsWith("JDE"))
                            {
                                throw er;
                            }
                            throw new PrintException("JDEx000000", er);
                        }
                        finally
                        {
                            var jobPublish = MediatorContainer.MediatRContainer.Container.Resolve<IMediator>();
                            // One notification is sent per output printer, each copying the job's
                            // fields with its own printer name. If no output was recorded, the job
                            // notification itself is published once.
                            if (tTask.outputList.Count>0)
                            {                                
                                foreach (string printName in tTask.outputList)
                                {
                                    var notification = new PrintJobNotification
                                    {
                                        JobID = tTask.PJN.JobID,
                                        Status = tTask.PJN.Status,
                                        PrintName = printName,
                                        Num = tTask.PJN.Num,
                                        Version = tTask.PJN.Version,
                                        Note = tTask.PJN.Note,
                                        CreateTime = tTask.PJN.CreateTime,
                                        UpdateTime = tTask.PJN.UpdateTime
                                    };
                                    jobPublish?.Publish(notification);
                                }
                            }
                            else
                            {
                                jobPublish?.Publish(tTask.PJN);
                            }
                            
                        }
                        // Reached only when dispatch did not throw. It maps -1 to 1002, 0 to 1000,
                        // and any count to 1001 with that count in the message.
                        switch (printStatus)
                        {
                            case -1:
                                pre.code = "1002";
                                pre.message = "全部失败";
                                break;
                            case 0:
                                pre.code = "1000";
                                pre.message = "成功";
                                break;
                            default:
                                pre.code = "1001";
                                pre.message = $"部分失败，失败{printStatus}条";
                                break;
                        }
                        #endregion
                        break;
                    default:
                        // Any other command is rejected with JDE0000005 carrying the command text.
                        throw new PrintException("JDE0000005", cmd);
                }
            }
            catch (Exception er)
            {
                // The exception message is looked up as an error code to get the V3 code and
                // message. cmd and requestId are set again so the reply carries them, even when
                // the failure came before they were set or after pre was replaced.
                var erdatail = ErrorMessageProcess.ErrorForPrintStatus(er.Message);
                pre.cmd = cmd;
                pre.requestId = requestId;
                pre.message = erdatail.PrintErrorMessage;
                pre.code = erdatail.ReturnErrorCodeV3;
                logEntity.ErrorMessage = er.ToString();
            }
            stw.Stop();
            // The final reply code and duration are recorded for every command, but the log is
            // sent only for print and fileprint; pre_view and the common commands are not sent.
            logEntity.PrintStatus = pre.code;
            logEntity.Duration = stw.ElapsedMilliseconds;
            switch (cmd)
            {
                case "print":
                case "fileprint":
                    var ss = new SmartlogService();
                    ss.SendLog(logEntity);
                    break;
            }
        }

        public void WebsocketServiceRun()
        {
            // Both socket services are resolved from their containers, the secure one only when
            // the cached disableWSS value is "1". Each send is skipped through the
            // null-conditional operator when its service is null.
            var fleck = FleckContainer.Container.Resolve<IFleckWebSocketService>();

            ISecureWebSocketSharpServer wssServer = null;
            if (CachUtile.GetValue("disableWSS") == "1")
            {
                wssServer = WebSocketSharpSecureServerContainer.Container.Resolve<ISecureWebSocketSharpServer>();
            }

            this.Run();

            // The reply is serialised once, and the same text goes into the log entry and to the
            // session on each available server.
            var pre_json = JsonConvert.SerializeObject(this.pre);
            logEntity.PrintMessage = JObject.Parse(pre_json);

            fleck?.SendReponse(_sessionId, pre_json);
            wssServer?.Send(_sessionId, pre_json);

        }
        /// <summary>
        /// Run - http support
        /// </summary>
        /// <returns></returns>
        public JObject HttpServiceRun()
        {
            // Follows the same execution path as the websocket entry, but the reply is returned
            // instead of sent.
            this.Run();
            return JObject.FromObject(this.pre);
        }
    }
}
