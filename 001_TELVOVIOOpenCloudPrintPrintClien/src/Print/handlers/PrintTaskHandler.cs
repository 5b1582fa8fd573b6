/*
 * Turns a print task into output. PreparePrintDocumentPrintData decrypts each document's print
 * data when needed, finds and caches its template, and merges additional and customized data
 * through ProcessData; it keeps each filled document as serialized JSON and records a render
 * failure for each document that fails. TaskDispatch then sends the prepared documents to each
 * output config (only the first when previewing): a printer through TasktDispatchHandler, a
 * rendered image, a preview, or a file path that is only listed. It returns the collected results
 * as JSON. The caller must set logEntity and printType before TaskDispatch; afterwards outputList,
 * outputDetailList, errorPrintCount and PrintReturnCode hold the outcome.
 */
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.Mediator;
using TELVOVIO.OpenCloudPrint.Model;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.exception;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.impl;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Web;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;


namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.handlers
{
    public class PrintTaskHandler
    {
        /// <summary>
        /// Failed outputs: set to the result count of a printer output, raised by one for each
        /// failed image or preview, and equal to all documents when none could be prepared.
        /// </summary>
        public int errorPrintCount { get; set; } = 0;
        /// <summary>
        /// One entry per printer output with results and per image output; serialized under
        /// "output" in the result unless previewing.
        /// </summary>
        public List<OutputResultEntity> outputDetailList = new List<OutputResultEntity>();
        #region MyRegion
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\log4net.config"), AppDescriptor.AppName);
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion
        /// <summary>
        /// Set by the caller: "pre_view" turns the first output config into a preview and stops
        /// after it, or renders a preview when there are no output configs.
        /// </summary>
        public string printType { get; set; }
        #region MyRegion
        private PrintTaskEntity _pte;

        private ProcessData processData;

        /// <summary>
        /// Each prepared document as a JSON string of a DocumentContentEntity holding its id and
        /// its filled template items.
        /// </summary>
        private JArray printDataDocumentData;
        /// <summary>
        /// Shared by all outputs: page size, landscape and page filter are set during preparation,
        /// and the documents are assigned before each output.
        /// </summary>
        private DocumentSummaryEntiy printDocumentSummary;
        private string _requestId;
        /// <summary>
        /// One entry per document whose preparation failed; reported with printer output or, when
        /// no document was prepared, under "errors".
        /// </summary>
        private List<RenderDetailResultEntity> renderDetailResultList = new List<RenderDetailResultEntity>();
        #endregion
        /// <summary>
        /// Must be set before TaskDispatch, which fills in its system, location, operator, counts,
        /// timings and printer names.
        /// </summary>
        public PrintLog logEntity { get; set; }
        public List<string> outputList { get; set; }
        public PrintJobNotification PJN { get; set; }
        /// <summary>
        /// Error code of the last document that failed preparation; each later failure overwrites
        /// it.
        /// </summary>
        public string PrintReturnCode { get; set; }
        public PrintTaskHandler(PrintTaskEntity pte, string requestId)
        {
            _pte = pte;
            _requestId = requestId;
            processData = new ProcessData();
            printDataDocumentData = new JArray();
            printDocumentSummary = new DocumentSummaryEntiy();
            PJN = new PrintJobNotification();
            outputList = new List<string>();
        }
        /// <summary>
        /// Prepares the documents first, timing that step, then builds the result object: a
        /// preview's fields, an "output" array or, when no document was prepared, an "errors"
        /// array. It is returned serialized, and as "{}" when none of these applies.
        /// </summary>
        public string TaskDispatch()
        {
            logEntity.Sys = _pte.callSystem;
            logEntity.printLocation = _pte.printLocation;
            logEntity.operater = _pte.operater;
            logEntity.TotalPrintCount = _pte.documents.Count;
            PJN.Num = _pte.documents.Count;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            this.PreparePrintDocumentPrintData();
            stopwatch.Stop();
            logEntity.DurationProcessData = stopwatch.ElapsedMilliseconds;
            JObject value = new JObject();
            //图片比例
            int picRatio = 1;
            // A cached "picRatio" replaces the default image ratio of 1 and must be an integer
            // string.
            string sysPicRatio = CachUtile.GetValue("picRatio");
            if(!string.IsNullOrEmpty(sysPicRatio))
                picRatio = Convert.ToInt32(sysPicRatio);
            if (printDataDocumentData.Count > 0)
            {
                if (_pte.outputConfig != null && _pte.outputConfig.Count > 0)
                {
                    stopwatch.Restart();
                    this.PJN.Status = 1;
                    foreach (OutputConfigDTO outputConfigDTO in _pte.outputConfig)
                    {
                        TasktDispatchHandler handler = new TasktDispatchHandler(_requestId);
                        printDocumentSummary.printDocuments = printDataDocumentData;
                        OutputResultEntity outputAnalysis = new OutputResultEntity();
                        //设置单据合并后输出文件比例

                        try
                        {
                            // A config's fileRatio replaces the ratio for this and every later
                            // config, since picRatio isn't reset; a value that isn't an integer is
                            // ignored and the previous ratio kept.
                            if (!string.IsNullOrEmpty(outputConfigDTO.fileRatio))
                            {
                                picRatio = Convert.ToInt32(outputConfigDTO.fileRatio);
                            }
                        }
                        catch (Exception ex)
                        {

                        }

                        // Preview overrides the config's own output type, and the loop breaks
                        // after this config.
                        if (printType == "pre_view")
                            outputConfigDTO.outputType = "4";
                        if (outputConfigDTO.outputType == "0")
                        {
                            // The name returned by PrinterUtil.CheckPrinter is the one listed,
                            // printed to and reported.
                            string prinnter = PrinterUtil.CheckPrinter(outputConfigDTO.printerName);
                            outputList.Add(prinnter);
                            string str = handler.DispathToPrinter(printDocumentSummary, prinnter);
                            outputAnalysis.outputType = 0;
                            outputAnalysis.printer = prinnter;
                            // Preparation failures and the printer's render results form one list,
                            // e.g. 1 failed document and 2 render entries give 3, which becomes
                            // errorPrintCount and puts this output into the details.
                            JArray jArray = JArray.Parse(JsonConvert.SerializeObject(renderDetailResultList));
                            jArray.Merge(JArray.Parse(str));
                            if (jArray.Count > 0)
                            {
                                outputAnalysis.info = jArray;
                                outputDetailList.Add(outputAnalysis);
                                errorPrintCount = jArray.Count;
                            }
                        }
                        else if (outputConfigDTO.outputType == "2")
                        {
                            try
                            {
                                // Renders all prepared documents to a PNG at the current ratio and
                                // returns it as Base64; code 1 marks success and -1 failure.
                                RenderImageServiceImp renderImageServiceImp = new RenderImageServiceImp(picRatio, "png", printDocumentSummary);
                                outputAnalysis.fileData = renderImageServiceImp.GetRenderImageBase64Data();

                                outputAnalysis.code = 1;
                                outputAnalysis.message = "文件渲染成功";
                                outputAnalysis.fileType = renderImageServiceImp.ImageType;
                                outputAnalysis.outputType = 2;
                            }
                            catch (Exception ex)
                            {
                                outputAnalysis.message = "文件渲染失败[" + ex.Message + "]";
                                outputAnalysis.code = -1;
                                errorPrintCount++;
                            }
                            outputDetailList.Add(outputAnalysis);
                        }
                        else if (outputConfigDTO.outputType == "4")
                        {
                            // The preview result replaces the whole result object built so far.
                            OutputPreviewDetailEntiy previewAnalysis = new OutputPreviewDetailEntiy();
                            // A preview renders every prepared document, one image under the other.
                            printDocumentSummary.printDocuments = printDataDocumentData;
                            try
                            {
                                RenderImageServiceImp renderImageServiceImp = new RenderImageServiceImp(picRatio, "png", printDocumentSummary);
                                previewAnalysis = renderImageServiceImp.ExecPreviewImage(_requestId);
                            }
                            catch (Exception ex)
                            {
                                previewAnalysis.message = "预览失败[" + ex.Message + "]";
                                errorPrintCount++;
                            }
                            value = JObject.Parse(JsonConvert.SerializeObject(previewAnalysis));
                        }
                        else
                        {
                            // Other output types only list the file path here; this method renders
                            // nothing for them.
                            string currentFile = outputConfigDTO.filePath;
                            outputList.Add("file:\\\\\\" + currentFile);
                        }
                        stopwatch.Stop();
                        logEntity.DurationRender = stopwatch.ElapsedMilliseconds;
                        // The render time goes on over the next output configs.
                        stopwatch.Start();
                        if (printType == "pre_view")
                            break;
                    }
                    // Preview results carry no "output" array; otherwise the array is added only
                    // when some output recorded a detail.
                    if (printType != "pre_view")
                    {
                        if (outputDetailList.Count > 0)
                        {
                            value.Add("output", JArray.Parse(JsonConvert.SerializeObject(outputDetailList)));
                        }
                    }
                }
                else
                {
                    // Without output configs only a preview produces anything; other print types
                    // return an empty object.
                    if (printType == "pre_view")
                    {
                        OutputPreviewDetailEntiy previewAnalysis = new OutputPreviewDetailEntiy();
                        printDocumentSummary.printDocuments = printDataDocumentData;
                        try
                        {
                            RenderImageServiceImp renderImageServiceImp = new RenderImageServiceImp(picRatio, "png", printDocumentSummary);
                            previewAnalysis = renderImageServiceImp.ExecPreviewImage(_requestId);
                        }
                        catch (Exception ex)
                        {
                            previewAnalysis.message = "预览失败[" + ex.Message + "]";
                            errorPrintCount++;
                        }
                        value = JObject.Parse(JsonConvert.SerializeObject(previewAnalysis));
                    }
                }
            }
            else
            {
                // No document was prepared: the failures are returned, the configured targets are
                // still listed for the log, and every document counts as failed.
                if (renderDetailResultList.Count > 0)
                {
                    value.Add("errors", JArray.Parse(JsonConvert.SerializeObject(renderDetailResultList)));
                }

                if (_pte.outputConfig != null && _pte.outputConfig.Count > 0)
                {
                    foreach (OutputConfigDTO outputConfigDTO in _pte.outputConfig)
                    {
                        if (outputConfigDTO.outputType == "0")
                        {
                            outputList.Add(outputConfigDTO.printerName);
                        }
                        else
                        {
                            string currentFile = outputConfigDTO.filePath;
                            outputList.Add("File:" + currentFile);
                        }
                    }
                }
                errorPrintCount = _pte.documents.Count;
            }

            logEntity.PrinterName = string.Join(",", outputList);
            logEntity.PrintTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            return JsonConvert.SerializeObject(value);
        }
        /// <summary>
        /// Prepares the documents in order; a failing document is recorded and skipped, so the
        /// others are still prepared.
        /// </summary>
        private void PreparePrintDocumentPrintData()
        {
            //设置模板
            int itemTempIndex = 0;
            string templateContent = string.Empty;
            string templateParameter = string.Empty;
            string tmpTemplateCode = "";
            string tmpTemplateVersion = "";
            foreach (PrintDocumentsDTO document in _pte.documents)
            {
                try
                {
                    string printdata = document.printData;
                    string additionalData = document.additionalData;
                    string customizedPrintData = document.customizedPrintData;
                    // Encrypted data is decrypted before anything reads it, including the template
                    // code lookup.
                    if (document.dataType == "encrypt")
                    {
                        printdata = SecurityControl.DecryptPrintData(printdata);
                    }
                    string templateCode = "";
                    string templateVersion = "";
                    JObject printDataObj = JObject.Parse(printdata);

                    //避免部分系统在对象中设置模板编码
                    if (!string.IsNullOrEmpty(document?.templateCode))
                    {
                        // The document's own code and version take precedence; a code found in the
                        // print data comes with an empty version.
                        templateCode = document.templateCode;
                        templateVersion = document.templateVersion;
                    }
                    else
                    {
                        if (printDataObj.ContainsKey("templateCode"))
                        {
                            templateCode = printDataObj["templateCode"]?.ToString();
                        }
                    }

                    // With no code from either place, the document fails with JDE0000900.
                    if (string.IsNullOrEmpty(templateCode))
                    {
                        throw new PrintException("JDE0000900");
                    }
                    if (!string.IsNullOrEmpty(additionalData))
                    {
                        // Additional data is merged after the template code is read, so it cannot
                        // change which template is used.
                        printdata = MergeAdditionalData(printdata, additionalData);
                    }
                    //考虑到多数情况为单模板，所以采用非每次都去获取模板方式，只有当模板发生变化时才去获取。
                    if (string.IsNullOrEmpty(templateContent))
                    {
                        tmpTemplateCode = templateCode;
                        tmpTemplateVersion = templateVersion;
                        TELVOVIO.OpenCloudPrint.Common.TemplateProcess.GetTemplateContentByCode(templateCode, templateVersion, ref templateContent, ref templateParameter);
                        //设置打印文档纸张大小
                        SetDocumentPageSize(templateContent);
                    }
                    else
                    {
                        // A change of code or version triggers a new fetch; going back to an
                        // earlier template fetches it again, since only the last one is kept.
                        if (templateCode != tmpTemplateCode || templateVersion != tmpTemplateVersion)
                        {
                            tmpTemplateCode = templateCode;
                            tmpTemplateVersion = templateVersion;
                            TELVOVIO.OpenCloudPrint.Common.TemplateProcess.GetTemplateContentByCode(templateCode, templateVersion, ref templateContent, ref templateParameter);
                        }
                    }

                    // This runs after SetDocumentPageSize, so the template's own pageFilter, read
                    // only on the first fetch, can't reset a "1" set here.
                    if (!string.IsNullOrEmpty(templateParameter))
                    {
                        JObject oParameter = JObject.Parse(templateParameter);
                        string pageFilter = !string.IsNullOrEmpty(oParameter["pageFilter"]?.ToString()) ? oParameter["pageFilter"]?.ToString() : "0";
                        //只要有一单据配置过滤空白页，就执行过滤。
                        if (pageFilter == "1")
                        {
                            printDocumentSummary.pageFilter = pageFilter;
                        }
                    }
                    string templateMergeData = processData.MergeOrderAndTemplateData(templateContent, printdata, templateParameter, customizedPrintData);
                    // The page fields left by the merge count documents: the second of three
                    // documents gets CurrentPage 2 and PageCount 3.
                    templateMergeData = templateMergeData.Replace("${PageCount}", _pte.documents.Count.ToString()).Replace("${CurrentPage}", (itemTempIndex + 1).ToString());
                    if (!string.IsNullOrEmpty(templateMergeData))
                    {
                        JObject tempDocObj = JObject.Parse(templateMergeData);
                        DocumentContentEntity docContent = new DocumentContentEntity();
                        // A merge result without "items" adds nothing, and no failure is recorded
                        // for that document.
                        if (tempDocObj["items"] != null)
                        {
                            docContent.documentItems = JArray.Parse(tempDocObj["items"]?.ToString());
                            docContent.documentId = document.documentId;
                            printDataDocumentData.Add(JsonConvert.SerializeObject(docContent));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // ErrorMessageProcess maps the exception message to a user message and a
                    // return code.
                    RenderDetailResultEntity renderDetailResultEntity = new RenderDetailResultEntity();
                    renderDetailResultEntity.documentId = document.documentId;
                    //这里为了区分异常类型，特殊处理打印和渲染和错误类型
                    ErrorMessageEntity errorMessageEntity = ErrorMessageProcess.ErrorForPrintStatus(ex.Message);
                    renderDetailResultEntity.message = errorMessageEntity.RspToUserMsg;
                    PrintReturnCode = errorMessageEntity.ReturnErrorCodeV3;
                    this.renderDetailResultList.Add(renderDetailResultEntity);
                }
                // Counted after failures too; the page size comes from the first template fetched.
                itemTempIndex++;
            }
        }
        /// <summary>
        /// Top-level keys of the additional data overwrite those of the print data, e.g.
        /// {"a":1,"b":2} with {"b":3} gives {"a":1,"b":3}; nested objects are replaced, not merged.
        /// If either text isn't valid JSON, the error is logged and the print data is returned
        /// unchanged.
        /// </summary>
        private string MergeAdditionalData(string printdata, string additionalData)
        {
            try
            {
                JObject addObj = JObject.Parse(additionalData);
                JObject pObj = JObject.Parse(printdata);
                if (addObj != null)
                {
                    foreach (KeyValuePair<string, JToken> keyValuePair in addObj)
                    {
                        pObj[keyValuePair.Key] = keyValuePair.Value;
                    }
                    printdata = JsonConvert.SerializeObject(pObj);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Process additional data error:" + ex.Message + " [" + additionalData + "]");
            }
            return printdata;
        }
        /// <summary>
        /// Width and height default to "0" when missing and are converted to print units;
        /// pageFilter defaults to "0", and landscape is set only by a "true" value in any letter
        /// case.
        /// </summary>
        private void SetDocumentPageSize(string templateContent)
        {
            if (!string.IsNullOrEmpty(templateContent))
            {
                JObject oTemplate = JObject.Parse(templateContent);
                string width = oTemplate["width"]?.ToString() ?? "0";
                string height = oTemplate["height"]?.ToString() ?? "0";
                string pageFilterStr = string.IsNullOrEmpty(oTemplate["pageFilter"]?.ToString()) ? "0" : oTemplate["pageFilter"]?.ToString();
                printDocumentSummary.pageWidth = UnitTransform.StrDataTransToPrintUnit(width);
                printDocumentSummary.pageHeight = UnitTransform.StrDataTransToPrintUnit(height);
                printDocumentSummary.pageFilter = pageFilterStr;
                if (oTemplate["landscape"]?.ToString().ToLower() == "true")
                {
                    printDocumentSummary.landscape = true;
                }
            }
        }
    }
}
