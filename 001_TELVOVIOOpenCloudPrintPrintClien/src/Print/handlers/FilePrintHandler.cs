/*
 * Prints each document of a print task as a PDF on every printer the task names, and reports the
 * failures as JSON. FileTaskDispath walks each printer and document pair. For each pair it calls
 * SetFileInfo, which stores the type, source mode and data in instance fields. Print then reads
 * those fields, makes a local file from them (decoding base64, downloading a URL, or using a given
 * path) and sends it to the printer through Spire.Pdf. SetFileInfo must run before each Print, and
 * overlapping calls on one instance would mix this shared state.
 */
using TELVOVIO.OpenCloudPrint.Common;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.Model;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.exception;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Spire.Pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.handlers
{
    public class FilePrintHandler
    {
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "Config\\log4net.config"), AppDescriptor.AppName);

        /// <summary>
        /// GetCurrentMethod().DeclaringType in a static initializer resolves to FilePrintHandler,
        /// so log entries carry this class as the logger name.
        /// </summary>
        private static ILog logger = log4NetFactory.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        //文档数据
        private string _fileSrcData = null;
        //数据来源
        private string _fileSrcMode;


        //支持文件类型
        string[] SupportFileType = new string[] { "pdf"};
        //文件类型
        private string _fileType = "pdf";


        /// <summary>
        /// Gets the printer name of every output config that FileTaskDispath processes. It is never
        /// cleared, so a second dispatch on the same instance appends the printers again and
        /// logEntity.PrinterName repeats them.
        /// </summary>
        private List<string> printerList = new List<string>();

        //打印任务记录
        private PrintTaskEntity _pte = null;

        /// <summary>
        /// Must be assigned before FileTaskDispath runs with a non-null task, because that method
        /// writes to it without a null check.
        /// </summary>
        public PrintLog logEntity { get; set; }

        /// <summary>
        /// Created once per handler: 32 hex digits from the GUID, followed by the Unix time in
        /// milliseconds, with no extension until SetFileInfo adds one. Every base64 or url document
        /// handled by this instance is written under this same name, each one overwriting the
        /// previous file.
        /// </summary>
        private string tempFileName = Guid.NewGuid().ToString("N") + DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString();
        private string tempFileFolder = AppManagementInfo.GetResourceTempFileFolder;

        //pdf打印量
        private int _pdfPrintCount = 0;

        /// <summary>
        /// Counts every document-and-printer attempt of the last dispatch, failed ones included;
        /// e.g. 2 printers and 3 documents give 6.
        /// </summary>
        public int PdfPrintCount
        {
            get
            {
                return _pdfPrintCount;
            }
        }

        //pdf打印出错次数
        private int _pdfPrintErrorCount = 0;

        /// <summary>
        /// Counts the failed attempts of the last dispatch. FileTaskDispath resets it together with
        /// PdfPrintCount.
        /// </summary>
        public int PdfPrintErrorCount
        {
            get
            {
                return _pdfPrintErrorCount;
            }
        }


        private string _lastErrorCode = "";

        /// <summary>
        /// Holds the exception message of the most recent failed attempt; it is not reset between
        /// dispatches.
        /// </summary>
        public string LastErrorCode {
            get
            { return _lastErrorCode; }
        }

        /// <summary>
        /// The task may be null, in which case FileTaskDispath prints nothing and returns an empty
        /// JSON object.
        /// </summary>
        public FilePrintHandler(PrintTaskEntity pte)
        {
            _pte = pte;
        }

        /// <summary>
        /// Any failure propagates to the caller, and FileTaskDispath records it against the current
        /// document.
        /// </summary>
        private void Print(string printer)
        {
            //处理并获取文件路径
            //pdf文档需要要保存到本地
            string filePath = Path.Combine(tempFileFolder, tempFileName);

            try
            {
                // The mode is matched case-sensitively. Anything other than the three listed
                // values, null included, fails with a PrintException.
                switch (_fileSrcMode)
                {
                    case "base64":
                        Stream _fileStream = new MemoryStream(Convert.FromBase64String(_fileSrcData));
                        FileHelper.SaveFile(filePath, _fileStream);
                        break;
                    case "url":
                        //按地址下载到本地！
                        HttpClient.DownloadFile(_fileSrcData, filePath);
                        break;
                    // Path mode prints the caller's file in place, so the existence check below
                    // applies to that path, not to the temp folder.
                    case "path":
                        //文件已经存在于本地
                        filePath = _fileSrcData;
                        break;
                    default:
                        throw new PrintException("JDE0100000");
                }

                // Catches a save or download that left no file, as well as a given path that does
                // not exist.
                if (File.Exists(filePath))
                {
                    switch (_fileType.ToLower())
                    {
                        case "pdf":
                            //直接打印PDF
                            PdfDocument pdfDoc = new PdfDocument();
                            pdfDoc.LoadFromFile(filePath);                            
                            pdfDoc.PrintSettings.PrinterName = printer;
                            //无弹框
                            pdfDoc.PrintSettings.PrintController = new System.Drawing.Printing.StandardPrintController();
                            pdfDoc.Print();
                            break;
                        default:
                            throw new PrintException("JDE0100001");
                    }
                }
                else {
                    throw new PrintException("JDE0100002", "打印文件暂存失效");
                }
                    
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }


        /// <summary>
        /// 套打不会用此方法
        /// </summary>
        /// <returns></returns>
        public string FileTaskDispath()
        {
            //多打印机打印（1个打印任务分发到不同打印机）数据拼接
            JObject outputObj = new JObject();
            JArray outputArr = new JArray();


            // The counters restart on each dispatch, while printerList and _lastErrorCode carry
            // over between calls.
            _pdfPrintCount = 0;
            _pdfPrintErrorCount = 0;
            if (_pte != null)
            {
                logEntity.Sys = _pte.callSystem;
                logEntity.printLocation = _pte.printLocation;                
                logEntity.operater = _pte.operater;
                // This is the number of documents, not multiplied by the number of printers.
                logEntity.TotalPrintCount = _pte.documents.Count;
                logEntity.PrintTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

                System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
                watch.Start();
                // The outer loop runs per printer and the inner loop per document, so each
                // document prints once on each printer; e.g. printers A and B with documents d1
                // and d2 run A-d1, A-d2, B-d1, B-d2.
                foreach (OutputConfigDTO opc in _pte.outputConfig)
                {
                    JObject printer_perprint = new JObject();
                    JArray result_perprinter_pertask = new JArray();
                    //循环每个文档
                    foreach (PrintDocumentsDTO doc in _pte.documents)
                    {
                        JObject result_pertask = new JObject();
                        try
                        {
                            //返回数据格式化
                            SetFileInfo(doc.fileType, doc.fileSrcMode, doc.fileSrcData);
                            this.Print(opc.printerName);
                        }
                        catch (Exception ex)
                        {
                            result_pertask.Add("documentId", doc.documentId);
                            result_pertask.Add("error", ex.Message);
                            _pdfPrintErrorCount++;
                            _lastErrorCode = ex.Message;
                        }

                        // The per-document object is non-empty only when the catch filled it, so
                        // only failures are reported.
                        if (result_pertask.Count > 0)
                        {
                            result_perprinter_pertask.Add(result_pertask);
                        }
                        // Incremented after the try/catch, so failed attempts count too.
                        _pdfPrintCount++;
                    }
                    if (result_perprinter_pertask.Count > 0)
                    {
                        printer_perprint.Add("printer", opc.printerName);
                        printer_perprint.Add("info", result_perprinter_pertask);
                    }

                    if (printer_perprint.Count > 0)
                    {
                        outputArr.Add(printer_perprint);
                    }
                    printerList.Add(opc.printerName);
                }
                if (outputArr.Count > 0)
                {
                    outputObj.Add("output", outputArr);
                }


                logEntity.Duration = watch.ElapsedMilliseconds;

                logEntity.PrinterName = string.Join(",", printerList);

                watch.Stop();
            }
            // With no failures, or with a null task, this serialises to {}. Otherwise the result
            // has the form {"output":[{"printer":...,"info":[{"documentId":...,"error":...}]}]}.
            return JsonConvert.SerializeObject(outputObj);
        }

        //套打用此设置套打文件
        public void SetFileInfo(string fileType, string fileSrcMode, string fileSrcData)
        {
            // A null or empty type leaves both _fileType and the temp file extension as they were.
            if (!string.IsNullOrEmpty(fileType))
            {
                bool flag = false;
                foreach(string str in SupportFileType)
                {
                    // The comparison is case-sensitive: "pdf" passes but "PDF" throws, even though
                    // Print lowercases the type afterwards.
                    if (str == fileType)
                    {
                        flag = true;
                        break;
                    }
                }

                if (flag)
                {
                    // On the extension-less name, Path.ChangeExtension appends ".pdf" on the first
                    // call; later calls leave the name as it is.
                    _fileType = fileType;
                    //临时处理pdf格式
                    tempFileName = Path.ChangeExtension(tempFileName, fileType);
                }
                else
                {
                    throw new PrintException("JDE0100001");
                }
                
            }


            // Mode and data are stored without validation; Print is the step that rejects unknown
            // modes.
            _fileSrcMode = fileSrcMode;

            //文件来源模式——
            //服务器地址："url"
            //文件本地路径："path"
            //文件base64编码字符串："base64"

            _fileSrcData = fileSrcData;

            
            
        }



    }
}
