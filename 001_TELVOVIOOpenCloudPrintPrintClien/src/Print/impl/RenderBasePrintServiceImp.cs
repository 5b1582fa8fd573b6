/*
 * Runs one print job of JSON documents through System.Drawing printing and draws each document's
 * items onto a Graphics, which can be the printer page or an image used for preview. StartRender
 * reads per-printer settings from a memory cache (paper handling, offsets, logo, scaling,
 * watermark opacity), configures the PrintDocument and calls Print. Print raises PrintPage events
 * that reach the overridable docToPrint_PrintPage, while excutePrintData picks the document at
 * index il and passes it to PrintData. PrintData draws header and footer children and measures
 * html/stable tables and jtables to find the task's page count. It then draws the remaining items
 * in zIndex order, and finally the tables and any items listed below them. Tables that continue
 * onto another page stay in listTablePlus, and paging or always-render items collect in
 * FixRenderItemList, so state carries over from one PrintData call to the next.
 */
using TELVOVIO.OpenCloudPrint.Common;
using TELVOVIO.OpenCloudPrint.Common.Utilities;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.Model;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.exception;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd.Entity;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd.htmlTable;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Linq;
using System.Reflection;
using System.Diagnostics;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.impl
{
    /// <summary>
    /// 主要实现打印绘制，直接绘制到打印机，同时也能绘制到图片供打印预览
    /// </summary>
    class RenderBasePrintServiceImp
    {

        /// <summary>
        /// 绘制回执记录
        /// </summary>
        public List<RenderDetailResultEntity> rdrList { set; get; }

        /// <summary>
        /// 要打印的文档
        /// </summary>
        protected PrintDocument docToPrint;

        /// <summary>
        /// Started in the BeginPrint handler and stopped in the EndPrint handler, so the logged
        /// duration covers the whole Print call for the document.
        /// </summary>
        private Stopwatch renderWath;

        /// <summary>
        /// 任务任务标识
        /// </summary>
        public string taskId { get; set; }


        /// <summary>
        /// When this equals "jwms", StartRender leaves the paper size alone and sets jwmsFlag to 1,
        /// which changes table heights, page filtering and barcode formats in PrintData.
        /// </summary>
        public string _senderSys { set; get; }

        /// <summary>
        /// 连接标识
        /// </summary>
        public string requestId { get; set; }

        /// <summary>
        /// 解析后任务单据数据
        /// </summary>
        public JArray _documents;

        /// <summary>
        /// Holds the table most recently parsed in PrintData; each html/stable item overwrites it
        /// before it is measured.
        /// </summary>
        public TablePlus tab = null;
        /// <summary>
        /// One table printer shared by every table; its cellMode is set just before each measure or
        /// draw call, because the value differs per table.
        /// </summary>
        public PrintTablePlus printTablePlus = new PrintTablePlus();

        /// <summary>
        /// Tables waiting to be drawn. Entries whose table continues (IsNext) survive the cleanup
        /// at the end of PrintData, so a later call draws their next part.
        /// </summary>
        public List<TablePlusPro> listTablePlus = new List<TablePlusPro>();
        /// <summary>
        /// Collects the JObject results returned by drawing jtable items, both in the main item
        /// loop and among items drawn below a table.
        /// </summary>
        public List<JObject> listJtable = new List<JObject>();


        /// <summary>
        /// Set to 1 by StartRender only when _senderSys is "jwms" and the automatic paper size is
        /// not disabled; otherwise it is 0.
        /// </summary>
        protected int jwmsFlag = 0;

        /// <summary>
        /// Index into _documents of the document that excutePrintData will draw; it is also passed
        /// to elements as CurrentPage.
        /// </summary>
        public int il = 0;
        /// <summary>
        /// Set by StartRender to the number of documents in the job and passed to elements as
        /// PageCount.
        /// </summary>
        public int pageSize = 1;
        protected String _documentId;
        protected String jobId = "";
        public String printer = "";
        /// <summary>
        /// Width and height in print units. StartRender uses them for a custom paper size, and
        /// PrintData falls back to the lowest item bottom when documentHeight is not positive.
        /// </summary>
        public float documentWidth;
        public float documentHeight;
        public float documentHeaderHeight = 0;
        public float documentFooterHeight = 0;
        /// <summary>
        /// These offsets are filled only from negative cached offsets. A negative value cannot
        /// become a margin, so it is handed to each element through PageEntity instead.
        /// </summary>
        public float x_offset = 0;
        public float y_offset = 0;
        public int logoTop = 0;
        public int logoBottom = 0;
        /// <summary>
        /// When IsScale is non-zero, PrintData scales the Graphics by ScalePercent / 100; for
        /// example, 80 draws everything at 0.8 size.
        /// </summary>
        public int IsScale = 0;
        public int ScalePercent = 100;

        /// <summary>
        /// "0" stops tables from continuing onto a following page, and "1" lets them continue and
        /// keeps the task page count. This class only ever changes it to "1".
        /// </summary>
        public String pageFilter = "0";

        /// <summary>
        /// Read from the pageHeader and pageFooter items. They are fields, so PrintData's later
        /// header and footer passes can use a header or footer read in an earlier call.
        /// </summary>
        public PageHeaderEntity PageHeader;
        public PageFooterEntity PageFooter;

        /// <summary>
        /// Opacity passed to every element. StartRender replaces a cached value below 1 with 100.
        /// </summary>
        public int WaterOpacity = 100;

        /// <summary>
        /// Item types treated as paged tables in PrintData; they are measured and drawn separately
        /// from the other items.
        /// </summary>
        private string[] TableElements = new string[] { "stable", "html" };
        private string[] BelowTableExcepttionElements = new string[] { "stable", "html", "jtable", "water" };

        /// <summary>
        /// 需要尾绘制的元素集合
        /// </summary>
        public List<JObject> FixRenderItemList = new List<JObject>();

        /// <summary>
        /// 单任务下，所有文档内表格最大页数
        /// </summary>
        public int printTaskPageSize = 1;
        /// <summary>
        /// 单任务下，多页，当前在第几页，单个页面里可能有多个文档，需要下个页面时携带下一次的页数，接着下页打印
        /// 最小为1
        /// </summary>
        public int printTaskCurrentPage = 1;

        //只适用 预览模式
        public int DisableAutoPaperSize = 0;

        /// <summary>
        /// The PrintDocument is created once per instance. Event wiring gives the render timer a
        /// start and stop around Print.
        /// </summary>
        public RenderBasePrintServiceImp()
        {
            docToPrint = new PrintDocument();
            renderWath = new Stopwatch();

            // Makes sure result records can be added by StartRender's error handling without a
            // null check.
            if (rdrList == null)
            {
                rdrList = new List<RenderDetailResultEntity>();
            }
            docToPrint.BeginPrint += new PrintEventHandler(printDocument1_beginPrint);
            // UnitTransform.SetPrintUnit is subscribed before docToPrint_PrintPage. Multicast
            // handlers run in subscription order, so the unit is set on the page Graphics before
            // any page drawing happens.
            docToPrint.PrintPage += UnitTransform.SetPrintUnit;
            docToPrint.PrintPage += new PrintPageEventHandler(docToPrint_PrintPage);
            docToPrint.EndPrint += new PrintEventHandler(printDocument1_endPrint);
        }

        protected void printDocument1_beginPrint(object sender, PrintEventArgs e)
        {
            logger.Info("Document begin render...");
            renderWath.Start();
        }

        /// <summary>
        /// Left empty here; the page-by-page drawing that PrintPage triggers belongs in an
        /// override, which can call excutePrintData with e.Graphics.
        /// </summary>
        public virtual void docToPrint_PrintPage(object sender, PrintPageEventArgs e)
        {

        }

        protected void printDocument1_endPrint(object sender, PrintEventArgs e)
        {
            renderWath.Stop();
            logger.Info(string.Format("Document render end,Duration [{0}]ms ", renderWath.ElapsedMilliseconds));
        }

        #region"系统参数"

        /// <summary>
        /// The log4net configuration is read from Config\log4net.config under the application base
        /// directory, not the current working directory.
        /// </summary>
        protected static ILogFactory log4NetFactory = new Log4NetFactory(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, @"Config\log4net.config"), AppDescriptor.AppName);
        /// <summary>
        /// Inside a static field initializer, GetCurrentMethod returns the static constructor, so
        /// DeclaringType is this class and the logger is named after it.
        /// </summary>
        protected static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion



        /// <summary>
        /// Sets up the printer and page from cached per-printer settings, then prints
        /// synchronously. Every exception ends with a RenderDetailResultEntity in rdrList and is
        /// rethrown, either wrapped in a PrintException or, for messages that already carry a JDE
        /// code, unchanged.
        /// </summary>
        public void StartRender(JArray documents)
        {
            try
            {

                _documents = documents;
                // pageSize counts documents, not physical pages; table paging is tracked
                // separately in printTaskPageSize.
                this.pageSize = documents.Count;
                StandardPrintController sc = new StandardPrintController();
                // Sets the controller before Print so that the job is sent directly through the
                // standard controller.
                docToPrint.PrintController = sc;

                // An explicit printer name is applied to the settings. With none, the system
                // default printer's name is stored back, because every cache key below is built
                // from this.printer.
                if (!String.IsNullOrEmpty(this.printer))
                {
                    docToPrint.PrinterSettings.PrinterName = this.printer;
                }
                else
                {
                    this.printer = docToPrint.PrinterSettings.PrinterName;
                }

                DisableAutoPaperSize = MemoryCacheUtil<int>.Get(this.printer + "-DisableAutoPaperSize");
                //获取打印机纸张大小  只适用 预览模式
                if (DisableAutoPaperSize == 1)
                {
                    // With auto paper size disabled, the printer's own paper is kept and only the
                    // orientation is chosen. For example, with a cached paper width of 400 and a
                    // documentWidth of 500, the page is printed landscape.
                    PaperSize defalutPaper = GetPaperSize(this.printer);
                    if (defalutPaper.Width < this.documentWidth)
                    {
                        docToPrint.DefaultPageSettings.Landscape = true;
                    }
                }
                else
                {
                    if (_senderSys != "jwms")
                    {
                        // PaperSize takes whole hundredths of an inch, so the float size is
                        // rounded by Convert.ToInt32; a width of 826.6 becomes 827.
                        PaperSize defalutPapersize = new PaperSize("Custom", Convert.ToInt32(this.documentWidth), Convert.ToInt32(this.documentHeight));

                        docToPrint.DefaultPageSettings.PaperSize = defalutPapersize;
                        jwmsFlag = 0;
                    }
                    else
                    {
                        // For jwms the paper size already in the settings is kept; the flag
                        // changes how PrintData sizes and pages tables.
                        jwmsFlag = 1;
                    }
                }







                //偏移量
                var offset_y = UnitTransform.StrDataTransToPrintUnit(MemoryCacheUtil<int>.Get(this.printer + "-OffsetTop").ToString());
                // Cached offsets are converted to print units before they are applied.
                var offset_x = UnitTransform.StrDataTransToPrintUnit(MemoryCacheUtil<int>.Get(this.printer + "-OffsetLeft").ToString());
                // With OriginAtMargins true, the page Graphics origin moves to the top-left
                // margin, so a positive offset set as a margin shifts every drawn element by that
                // amount.
                docToPrint.OriginAtMargins = true;
                // Margins only take non-negative values. A negative offset therefore sets the
                // margin to 0 and goes to y_offset or x_offset, which elements receive through
                // PageEntity.
                if (offset_y >= 0)
                {
                    docToPrint.DefaultPageSettings.Margins.Top = (int)offset_y;
                }
                else
                {
                    docToPrint.DefaultPageSettings.Margins.Top = 0;
                    y_offset = offset_y;
                }
                if (offset_x >= 0)
                {
                    docToPrint.DefaultPageSettings.Margins.Left = (int)offset_x;
                }
                else
                {
                    docToPrint.DefaultPageSettings.Margins.Left = 0;
                    x_offset = offset_x;
                }



                // Logo positions, scaling and watermark opacity are read again on every
                // StartRender, so changes in the cache apply to the next job.
                this.logoTop = MemoryCacheUtil<int>.Get(this.printer + "-LogoTop");
                this.logoBottom = MemoryCacheUtil<int>.Get(this.printer + "-LogoBottom");
                this.IsScale = MemoryCacheUtil<int>.Get(this.printer + "-IsScale");
                this.ScalePercent = MemoryCacheUtil<int>.Get(this.printer + "-ScalePercent");

                this.WaterOpacity = MemoryCacheUtil<int>.Get(this.printer + "-WaterOpacity");

                if (WaterOpacity < 1)
                {
                    WaterOpacity = 100;
                }


                // The conditional binds after the concatenation. A requestId longer than 50
                // characters is cut to its first 50 with no timestamp, while "abc" becomes "abc"
                // followed by the current Unix time in milliseconds. A null requestId throws here
                // and ends in the JDEx000000 path below.
                var docname = requestId.Length > 50 ? requestId.Substring(0, 50) : requestId + DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString();

                docToPrint.DocumentName = docname;
                logger.Info($"Task [{taskId}] start print by printer [{printer}] ");
                // Print runs BeginPrint, PrintPage for each page and EndPrint on this thread
                // before it returns.
                docToPrint.Print();

                docToPrint.Dispose();
            }
            catch (Exception e)
            {
                // The record carries the documentId of the document last passed through
                // excutePrintData, which is the one being drawn when the failure happened.
                RenderDetailResultEntity rdr = new RenderDetailResultEntity();
                rdr.documentId = _documentId;
                logger.Error("Print process error:" + e.Message);

                // A message starting with "JDE" is treated as already holding its own error code.
                // Any other exception is mapped to JDE1000000 if its type name contains
                // Win32Exception, or to JDEx000000 otherwise.
                if (!e.Message.StartsWith("JDE"))
                {
                    string errorCode = "";
                    if (e.GetType().Name.ToLower().Contains("win32exception"))
                    {
                        errorCode = "JDE1000000";
                    }
                    else
                    {
                        errorCode = "JDEx000000";
                    }

                    ErrorMessageEntity ff = ErrorMessageProcess.ErrorForPrintStatus(errorCode);
                    // For mapped errors the user message is followed by the original exception
                    // message, and the original exception is kept as the inner exception of the
                    // PrintException.
                    rdr.message = ff.RspToUserMsg + " " + e.Message;
                    this.rdrList.Add(rdr);
                    throw new PrintException(errorCode, e);
                }
                else
                {
                    // Here the whole exception message is used as the error code for the lookup,
                    // and a missing user message is stored as an empty string.
                    ErrorMessageEntity ff = ErrorMessageProcess.ErrorForPrintStatus(e.Message);
                    rdr.message = ff.RspToUserMsg == null ? "" : ff.RspToUserMsg;
                    this.rdrList.Add(rdr);
                    throw e;
                }


            }
            finally
            {
                // Also released when printing failed.
                docToPrint.Dispose();
            }
        }

        /// <summary>
        /// Returns the paper size for a printer, read from cache entries keyed by printer name plus
        /// "-width" and "-height". On a miss it takes the PrintDocument's default page paper size
        /// and caches both values with a lifetime of 60.
        /// </summary>
        private PaperSize GetPaperSize(String printer)
        {
            var paperSize = new PaperSize();
            if (!string.IsNullOrEmpty(CachUtile.GetValue(printer + "-" + "width")))
            {
                // Only the width entry is checked, so a cached width together with a missing
                // height fails in Convert.ToInt32 and ends in StartRender's catch.
                paperSize.Width = Convert.ToInt32(CachUtile.GetValue(printer + "-" + "width"));
                paperSize.Height = Convert.ToInt32(CachUtile.GetValue(printer + "-" + "height"));
            }
            else
            {
                // This reads the settings of the printer that StartRender has already assigned, so
                // the cached size belongs to that printer.
                paperSize = this.docToPrint.DefaultPageSettings.PaperSize;
                CachUtile.Add(printer + "-" + "width", paperSize.Width.ToString(), 60);
                CachUtile.Add(printer + "-" + "height", paperSize.Height.ToString(), 60);
            }
            return paperSize;
        }

        /// <summary>
        /// Draws the document at index il. It parses the item again from its string form, records
        /// its documentId for error reports, and then calls PrintData with isView 0.
        /// </summary>
        public void excutePrintData(Graphics g, int isPrintLight)
        {



            var docData = JObject.Parse(this._documents[il].ToString());

            DocumentContentEntity document = new DocumentContentEntity();
            document.documentId = docData["documentId"]?.ToString();
            this._documentId = document.documentId;
            // The cast fails if documentItems exists but is not an array; if it is missing,
            // documentItems stays null and PrintData leaves the page blank.
            document.documentItems = (JArray)docData["documentItems"];

            this.PrintData(document, g, isPrintLight, 0);

        }

        /// <summary>
        /// Draws one document onto g and updates the shared paging state: printTaskPageSize,
        /// listTablePlus, listJtable and FixRenderItemList. The order matters. Tables are measured
        /// before header, footer and items are drawn, so they all see the final task page count,
        /// and tables are drawn last on top of the other items.
        /// </summary>
        public void PrintData(DocumentContentEntity dce, Graphics g, int isPrintLight, int isView = 0)
        {

            JArray docItems = dce.documentItems;

            g.SmoothingMode = SmoothingMode.HighQuality; //高质量
            g.CompositingQuality = CompositingQuality.HighQuality; //高质量
            g.InterpolationMode = InterpolationMode.HighQualityBicubic; //高质量
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit; //文字清晰显示
            g.PixelOffsetMode = PixelOffsetMode.HighQuality; //高像素偏移质量

            float scale = 1;
            //页面元素缩放
            if (this.IsScale != 0)
            {
                // ScaleTransform multiplies the current transform, including the unit set by
                // SetPrintUnit, so all later coordinates are scaled; for example, 50 becomes 0.5.
                scale = this.ScalePercent / 100f;
                g.ScaleTransform(scale, scale);
            }

            // Clear fills the whole drawing surface and ignores the transform, so scaling does not
            // leave an unpainted border.
            g.Clear(System.Drawing.Color.White);

            if (docItems == null || docItems.Count <= 0)
            {
                logger.Info($"Document [{requestId}-{dce.documentId}] no print item.");
                // A document with no items leaves its page blank; the run goes on with the next.
                return;
            }


            //按照zIndex顺序绘制
            docItems = JArray.FromObject(docItems.OrderBy(x => x["zIndex"]).ToList());




            // Only the first pageHeader item is used. Its children are drawn here, before table
            // measuring, with IsPrintLight fixed to 1 and the task page count as it stood before
            // this document.
            var pageHeader = docItems.Where(x => x["type"]?.ToString() == "pageHeader").FirstOrDefault();
            if (pageHeader != null)
            {
                this.PageHeader = JsonConvert.DeserializeObject<PageHeaderEntity>(pageHeader.ToString());

                this.documentHeaderHeight = UnitTransform.StrDataTransToPrintUnit(this.PageHeader.height);

                foreach (JObject jdex in this.PageHeader.children)
                {
                    String elementName = jdex["type"].ToString();
                    try
                    {
                        // Header child tops are made relative to the header's top, once, when the
                        // header is read; an unparsable top keeps its old value.
                        jdex["top"] = Convert.ToSingle(jdex["top"]?.ToString()) + Convert.ToSingle(this.PageHeader.top);
                    }
                    catch (Exception)
                    {
                    }
                    // The indexer throws for a child type with no drawer. There is no try around
                    // it, so the exception leaves PrintData.
                    GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[elementName.ToLower()], g, jdex, new PageEntity()
                    {
                        Key = requestId + "-" + this._documentId,
                        IsPrintLight = 1,
                        CurrentPage = il,
                        PageCount = pageSize,
                        PageWidth = documentWidth,
                        PageHeight = documentHeight,
                        OffsetX = x_offset,
                        OffsetY = y_offset,
                        WaterOpacity = this.WaterOpacity,
                        logoTop = this.logoTop,
                        logoBottom = this.logoBottom,
                        CurrentTaskPageCount = printTaskPageSize,
                        CurrentTaskPageScript = printTaskCurrentPage
                    });
                }
            }


            // Footer handling mirrors the header: the first pageFooter item is used, and its
            // height sets documentFooterHeight, which JtableProcess uses below.
            var pageFooter = docItems.Where(x => x["type"]?.ToString() == "pageFooter").FirstOrDefault();
            if (pageFooter != null)
            {
                this.PageFooter = JsonConvert.DeserializeObject<PageFooterEntity>(pageFooter.ToString());

                this.documentFooterHeight = UnitTransform.StrDataTransToPrintUnit(this.PageFooter.height);
                foreach (JObject jdex in this.PageFooter.children)
                {
                    String elementName = jdex["type"].ToString();
                    try
                    {
                        // Footer child tops are made relative to the footer's top, once, when the
                        // footer is read; an unparsable top keeps its old value.
                        jdex["top"] = Convert.ToSingle(jdex["top"]?.ToString()) + Convert.ToSingle(this.PageFooter.top);
                    }
                    catch (Exception)
                    {
                    }
                    GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[elementName.ToLower()], g, jdex, new PageEntity()
                    {
                        Key = requestId + "-" + this._documentId,
                        IsPrintLight = 1,
                        CurrentPage = il,
                        PageCount = pageSize,
                        PageWidth = documentWidth,
                        PageHeight = documentHeight,
                        OffsetX = x_offset,
                        OffsetY = y_offset,
                        WaterOpacity = this.WaterOpacity,
                        logoTop = this.logoTop,
                        logoBottom = this.logoBottom,
                        CurrentTaskPageCount = printTaskPageSize,
                        CurrentTaskPageScript = printTaskCurrentPage
                    });
                }
            }

            // Paged tables are taken in order of their top, converted to print units, so upper
            // tables are measured and queued first.
            var listtable = docItems.Where(x => this.TableElements.Contains(x["type"]?.ToString())).OrderBy(x => UnitTransform.StrDataTransToPrintUnit(x["top"]?.ToString())).ToList();

            var listjtable = docItems.Where(x => x["type"]?.ToString() == "jtable").ToList();

            //兼容 没top 
            JToken maxBottom = docItems.Max(x => UnitTransform.StrDataTransToPrintUnit(x["top"]?.ToString() ?? "0.0") + UnitTransform.StrDataTransToPrintUnit(x["height"]?.ToString() ?? "0.0"));

            // This bottom becomes documentHeight only while documentHeight is not positive.
            float height = Convert.ToSingle(maxBottom?.ToString() ?? "0.0");

            var pagingItems = docItems.Where(x => x["type"]?.ToString() == "paging").ToList();

            #region "表格类"
            // Each html/stable item with content is parsed and measured, raising printTaskPageSize
            // to its page count. It is then removed from docItems and queued in listTablePlus, so
            // the main loop does not draw it. Empty content leaves the item in docItems.
            foreach (JObject jt in listtable)
            {
                try
                {

                    TablePlusPro tablePlus = new TablePlusPro();

                    string htmlTable = jt["content"]?.ToString();

                    string show = jt["show"] == null ? "" : jt["show"]?.ToString().ToLower().Trim();

                    // A hidden table is skipped before parsing, so it adds nothing to the page
                    // count and is not queued.
                    if ("false" == show)
                    {
                        continue;
                    }

                    if (!String.IsNullOrEmpty(htmlTable))
                    {



                        var ct = new CreateTablePlus();


                        this.tab = ct.CreateTable(htmlTable);

                        float top = UnitTransform.StrDataTransToPrintUnit(jt["top"]?.ToString() ?? "0.0");

                        float left = UnitTransform.StrDataTransToPrintUnit(jt["left"]?.ToString() ?? "0.0");

                        float width = UnitTransform.StrDataTransToPrintUnit(jt["width"]?.ToString() ?? "0.0");

                        // A table width strictly between 0 and 1 is read as a fraction of the item
                        // width; for example, 500 with 0.8 gives 400.
                        if (tab.Width > 0 && tab.Width < 1)
                        {
                            width = width * tab.Width;
                        }


                        float tableHeight = UnitTransform.StrDataTransToPrintUnit(jt["height"]?.ToString() ?? "0.0");

                        //表头显示/不显示
                        String showHeader = (string)jt["showHeader"] == null ? string.Empty : jt["showHeader"].ToString();

                        tab.Html = htmlTable;

                        tab.Type = jt["type"]?.ToString();

                        // A missing whiteSpace defaults to "compress-wrap", while an empty value
                        // or "nowrap" becomes "", and that is the mode handed to the table
                        // printer.
                        string cell_mode = (string)jt["whiteSpace"] == null ? "compress-wrap" : jt["whiteSpace"].ToString();


                        switch (cell_mode)
                        {
                            case "":
                            case "nowrap":
                                cell_mode = "";
                                break;
                            default:
                                break;
                        }

                        if (documentHeight <= 0)
                        {
                            documentHeight = height;
                        }

                        this.printTablePlus.cellMode = cell_mode;

                        // The page count depends on the cell mode set just above, the item's width
                        // and height, and the page height.
                        tab.PageCount = this.printTablePlus.CalTablePage(g, tab, width, tableHeight, this.documentHeight);

                        //单任务下，单页内表格打印的最大页数
                        printTaskPageSize = tab.PageCount > printTaskPageSize ? tab.PageCount : this.printTaskPageSize;


                        // Both the table's PageFilter and jwms mode must be on before pageFilter
                        // becomes "1"; nothing here sets it back.
                        if (tab.PageFilter == 1 && jwmsFlag == 1)
                        {
                            pageFilter = "1";
                        }

                        tablePlus.Table = tab;

                        // In jwms mode the table keeps its own item height. Otherwise it may fill
                        // from its top to 2 units above the page bottom; for example, page 1100
                        // with top 300 gives 798.
                        if (jwmsFlag == 1)
                        {
                            tablePlus.Height = tableHeight;
                        }
                        else
                        {
                            tablePlus.Height = this.documentHeight - top - 2;
                        }

                        tablePlus.Width = width;
                        tablePlus.Left = left;
                        tablePlus.Top = top;
                        tablePlus.ShowHeader = showHeader;
                        tablePlus.CellMode = cell_mode;

                        // docItems is the sorted copy made from JArray.FromObject, so removal
                        // affects only this call's list and not dce.documentItems.
                        docItems.Remove(jt);

                        this.listTablePlus.Add(tablePlus);

                    }
                }
                catch (Exception ef)
                {
                    // A table that fails to parse or measure is logged with its JSON and skipped.
                    // It is not queued, and it is not drawn by the main loop unless the failure
                    // came before the removal.
                    logger.Error(string.Format("Process table error:{0} {1}{2}{3}", ef.GetType(), ef.Message, Environment.NewLine, jt));
                    continue;
                }

            }

            foreach (JObject jt in listjtable)
            {
                // jtables are measured here only to raise printTaskPageSize; they are drawn later
                // in the main item loop.
                JtableProcess jtableProcess = new JtableProcess(jt, g, documentHeight, documentHeaderHeight, documentFooterHeight);
                int AsPageCount = jtableProcess.CalTablePageSize();
                printTaskPageSize = AsPageCount > printTaskPageSize ? AsPageCount : printTaskPageSize;
            }

            // Without page filtering the task is treated as one page, whatever the tables
            // measured.
            if (pageFilter != "1")
            {
                printTaskPageSize = 1;
            }


            #endregion


            #region 页头单独处理 
            // This second header pass runs after measuring, so its PageEntity carries the final
            // printTaskPageSize. Child tops were already adjusted when the header was read and are
            // not adjusted again.
            if (this.PageHeader != null && documentHeaderHeight > 0 && this.PageHeader.children.Count > 0)
            {
                foreach (JObject jdex in this.PageHeader.children)
                {
                    String elementName = jdex["type"].ToString();
                    GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[elementName.ToLower()], g, jdex, new PageEntity()
                    {
                        Key = requestId + "-" + dce.documentId,
                        IsPrintLight = 1,
                        CurrentPage = il,
                        PageCount = pageSize,
                        PageWidth = documentWidth,
                        PageHeight = documentHeight,
                        OffsetX = x_offset,
                        OffsetY = y_offset,
                        WaterOpacity = this.WaterOpacity,
                        logoTop = this.logoTop,
                        logoBottom = this.logoBottom,
                        CurrentTaskPageCount = printTaskPageSize,
                        CurrentTaskPageScript = printTaskCurrentPage
                    });
                }
            }

            #endregion

            #region 页尾单独处理 
            // Footer children are drawn again in the same way, with the updated task page count.
            if (this.PageFooter != null && documentFooterHeight > 0 && this.PageFooter.children.Count > 0)
            {
                foreach (JObject jdex in this.PageFooter.children)
                {
                    String elementName = jdex["type"].ToString();
                    GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[elementName.ToLower()], g, jdex, new PageEntity()
                    {
                        Key = requestId + "-" + dce.documentId,
                        IsPrintLight = 1,
                        CurrentPage = il,
                        PageCount = pageSize,
                        PageWidth = documentWidth,
                        PageHeight = documentHeight,
                        OffsetX = x_offset,
                        OffsetY = y_offset,
                        WaterOpacity = this.WaterOpacity,
                        logoTop = this.logoTop,
                        logoBottom = this.logoBottom,
                        CurrentTaskPageCount = printTaskPageSize,
                        CurrentTaskPageScript = printTaskCurrentPage
                    });
                }
            }
            #endregion

            var index = 0;
            // Draws every remaining item in zIndex order. A failing item is logged with its key
            // and JSON, and the loop goes on to the next.
            foreach (JObject jdex in docItems)
            {
                index++;
                try
                {
                    String elementName = jdex["type"].ToString();
                    String alwaysRender = jdex["alwaysRender"]?.ToString();

                    #region 需要绘制的元素登记下来
                    // Paging items and items with alwaysRender "1" are registered before the show
                    // check, so hidden ones are registered too.
                    if (elementName == "paging" || alwaysRender == "1")
                    {
                        this.FixRenderItemList.Add(jdex);
                    }
                    #endregion
                    string show = jdex["show"] == null ? "" : jdex["show"]?.ToString().ToLower().Trim();

                    if ("false" == show)
                    {
                        continue;
                    }
                    // This lookup uses the type exactly as written, while the draw calls below use
                    // its lowercase form, so the dictionary must contain the given spelling.
                    if (String.IsNullOrEmpty(elementName) || !PrintItemDictMap.ElementDrawerDict.ContainsKey(elementName))
                    {
                        continue;
                    }

                    //jwms 目前用的打印组件原版没有code39
                    if (elementName == "barcode" && jwmsFlag == 1)
                    {
                        // In jwms mode a code39 barcode is changed to code128 on the item itself
                        // before it is drawn.
                        if (jdex.ContainsKey("format") && jdex["format"].ToString() == "code39")
                        {
                            jdex["format"] = "code128";
                        }
                    }

                    if (PrintItemDictMap.ElementDrawerDict.ContainsKey(elementName.ToLower()))
                    {
                        if (elementName != "jtable")
                        {
                            GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[elementName.ToLower()], g, jdex, new PageEntity()
                            {
                                Key = requestId + "-" + dce.documentId,
                                IsPrintLight = isPrintLight,
                                CurrentPage = il,
                                PageCount = pageSize,
                                PageWidth = documentWidth,
                                PageHeight = documentHeight,
                                OffsetX = x_offset,
                                OffsetY = y_offset,
                                WaterOpacity = this.WaterOpacity,
                                logoTop = this.logoTop,
                                logoBottom = this.logoBottom,
                                CurrentTaskPageCount = printTaskPageSize,
                                CurrentTaskPageScript = printTaskCurrentPage
                            });
                        }
                        else
                        {
                            // A jtable drawer returns a JObject, and a non-null result is kept in
                            // listJtable.
                            JObject asr = GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[elementName.ToLower()], g, jdex, new PageEntity()
                            {
                                Key = requestId + "-" + dce.documentId,
                                IsPrintLight = isPrintLight,
                                CurrentPage = il,
                                PageCount = pageSize,
                                PageWidth = documentWidth,
                                PageHeight = documentHeight,
                                OffsetX = x_offset,
                                OffsetY = y_offset,
                                WaterOpacity = this.WaterOpacity,
                                logoTop = this.logoTop,
                                logoBottom = this.logoBottom,
                                CurrentTaskPageCount = printTaskPageSize,
                                CurrentTaskPageScript = printTaskCurrentPage
                            });

                            if (asr != null)
                            {
                                this.listJtable.Add(asr);
                            }

                        }


                    }

                }
                catch (Exception e)
                {
                    logger.Error(String.Format("Key [{0}-{1}] item render error:{2} {3}{4}{5}", this.requestId, dce.documentId, e.GetType(), e.Message, jdex, Environment.NewLine));
                    continue;
                }
            }

            // Draws each queued table, including tables left over from earlier calls, after all
            // other items.
            if (listTablePlus.Count > 0)
            {
                for (var j = 0; j < listTablePlus.Count; j++)
                {
                    try
                    {
                        TablePlusPro tabppt = listTablePlus[j];

                        TablePlus plustab = tabppt.Table;

                        printTablePlus.cellMode = tabppt.CellMode;

                        List<Tr> rows = null;
                        // The header rows are saved before drawing, because pintTableData receives
                        // the table by ref and the rows are put back afterwards.
                        if (plustab.Thead != null)
                        {
                            rows = plustab.Thead.Rows;
                        }


                        printTablePlus.pintTableData(g, ref plustab, tabppt.Left, tabppt.Top, tabppt.Width, tabppt.Height, 0);

                        // When the table continues and showHeader is "1", the saved header rows
                        // are restored so the next part starts with the same header.
                        if (plustab.IsNext && tabppt.ShowHeader == "1" && rows != null && rows.Count > 0)
                        {
                            plustab.Thead.Rows = rows;
                        }

                        // With pageFilter "0" the table is marked finished after this draw, so
                        // anything beyond this page is not printed later.
                        if (pageFilter == "0")
                        {
                            plustab.IsNext = false;
                        }


                        // Writes the table back, because pintTableData may have replaced it
                        // through the ref parameter.
                        listTablePlus[j].Table = plustab;


                        // Items below a table are drawn only once the table has finished. A copy
                        // is iterated because each drawn item is removed from ItemBelowTable.
                        if (!plustab.IsNext && tabppt.ItemBelowTable.Count > 0)
                        {
                            var itemsBelowTable = tabppt.ItemBelowTable.ToList();
                            foreach (JObject jdex in itemsBelowTable)
                            {
                                try
                                {
                                    String elementName = jdex["type"].ToString();

                                    if (String.IsNullOrEmpty(elementName) || !PrintItemDictMap.ElementDrawerDict.ContainsKey(elementName))
                                    {
                                        continue;
                                    }

                                    // This PageEntity leaves out the logo and task page fields, so
                                    // below-table items get that type's default values for them.
                                    JObject resjko = GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[elementName.ToLower()], g, jdex, new PageEntity()
                                    {
                                        Key = requestId + "-" + dce.documentId,
                                        IsPrintLight = isPrintLight,
                                        CurrentPage = il,
                                        PageCount = pageSize,
                                        PageWidth = documentWidth,
                                        PageHeight = documentHeight,
                                        OffsetX = x_offset,
                                        OffsetY = y_offset,
                                        WaterOpacity = this.WaterOpacity
                                    });


                                    if (elementName == "jtable" && resjko != null)
                                    {
                                        this.listJtable.Add(resjko);
                                    }


                                }
                                catch (Exception e)
                                {
                                    // A failing item is logged and skipped before the Remove call,
                                    // so it stays in ItemBelowTable and keeps its table queued.
                                    logger.Error(String.Format("Table related item render error:{0} {1}{2}{3}", e.GetType(), e.Message, Environment.NewLine, jdex));
                                    continue;
                                }
                                tabppt.ItemBelowTable.Remove(jdex);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error(String.Format("Print table error:{0} {1}{2}{3}", e.GetType(), e.Message, Environment.NewLine, listTablePlus[j].Table.Html));
                        continue;
                    }
                }


                // Finished tables with no items left below them are dropped. Continuing tables
                // stay for the next PrintData call to draw their next part.
                listTablePlus.RemoveAll(t => { return (!t.Table.IsNext && (t.ItemBelowTable == null || t.ItemBelowTable.Count == 0)); });


            }



        }


    }
}
