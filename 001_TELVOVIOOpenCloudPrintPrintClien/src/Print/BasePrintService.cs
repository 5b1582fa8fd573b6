/*
 * Prints a JSON print job with System.Drawing.Printing. StartPrint reads printer, paper size and
 * offsets from the first page object, merges them with per-printer settings held in
 * MemoryCacheUtil, and runs PrintDocument.Print synchronously. For each page, the PrintPage event
 * runs UnitTransform.SetPrintUnit and then the virtual docToPrint_PrintPage. A derived class fills
 * that in and can call excutePrintData, which draws the page object at index il through PrintData.
 * PrintData sorts the page's items by zIndex, draws header and footer children, and passes other
 * items to drawers from PrintItemDictMap.ElementDrawerDict, drawing html-style tables last.
 * Unfinished tables, the header and footer entities, the page height and the task page count all
 * live in fields, so they carry from one page to the next.
 */
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Common.Utilities;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.Model;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd.Entity;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd.htmlTable;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print
{
    internal class BasePrintService
    {
        /// <summary>
        /// Layout directions used by DrawVerticalArrangementFont: VerticalRL fills columns from the
        /// right edge leftwards, VerticalLR from the left edge rightwards.
        /// </summary>
        private enum WritingMode
        {
            VerticalRL,
            VerticalLR
        }

        /// <summary>
        /// One log4net factory is shared by all instances and configured from Config\log4net.config
        /// under the application base directory.
        /// </summary>
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), AppDescriptor.AppName);
        /// <summary>
        /// GetCurrentMethod inside a static initializer runs in the type's static constructor, so
        /// DeclaringType is BasePrintService and the logger is named after it.
        /// </summary>
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created in the constructor with its event handlers attached; StartPrint disposes it
        /// after Print returns.
        /// </summary>
        protected PrintDocument docToPrint;
        protected List<Bitmap> bs;
        protected JArray arrays;
        private readonly object Locker = new object();
        private SqLiteHelper sqLiteHelper = new SqLiteHelper(CommonFileds.DB_PATH);
        /// <summary>
        /// Page width and height in print units, taken from the first page object; PrintData
        /// replaces a height of 0 or less with the lowest item bottom of the page.
        /// </summary>
        public float y_width;
        public float y_height;
        protected TableToBitImage tableToBitImage = new TableToBitImage();
        protected TableToDraw tableToDraw = new TableToDraw();
        protected AnalysisHtml teH = new AnalysisHtml();
        public TablePlus tab = null;
        public PrintTablePlus printTablePlus = new PrintTablePlus();
        /// <summary>
        /// Tables that are laid out but not finished; entries outlive a PrintData call so a table
        /// can continue on the next page.
        /// </summary>
        public List<TablePlusPro> listTablePlus = new List<TablePlusPro>();
        public List<JObject> listJtable = new List<JObject>();
        protected List<List<List<string>>> perRows = new List<List<List<string>>>();
        /// <summary>
        /// Set to 1 when the first page object has a "jwms" key and automatic paper sizing is on.
        /// It leaves the paper size alone, makes tables keep their own height, lets a table switch
        /// pageFilter to "1", and turns code39 barcodes into code128.
        /// </summary>
        protected int jwmsFlag = 0;
        /// <summary>
        /// Index of the page object in arrays that excutePrintData draws; endPrint compares it with
        /// pageSize.
        /// </summary>
        public int il = 0;
        /// <summary>
        /// Number of page objects in the job, set from arrays.Count.
        /// </summary>
        public int pageSize = 1;
        protected string jobId = "";
        public string printer = "";
        public string key = "";
        /// <summary>
        /// When a page brings no header or footer item, these heights keep the last value, so the
        /// earlier header or footer is drawn again.
        /// </summary>
        public float documentHeaderHeight = 0;
        public float documentFooterHeight = 0;
        /// <summary>
        /// Only negative calibration offsets are stored here, since margins cannot hold them; they
        /// reach the drawers as OffsetX and OffsetY and keep their value when offsets are not
        /// negative.
        /// </summary>
        public float x_offset = 0;
        public float y_offset = 0;
        public int logoTop = 0;
        public int logoBottom = 0;
        public int logoGray = 0;
        public int IsScale = 0;
        public int ScalePercent = 100;
        /// <summary>
        /// "1" lets tables and jtables run over more than one page; any other value resets
        /// printTaskPageSize to 1, and "0" also ends each table on the page where it starts.
        /// </summary>
        public string pageFilter = "0";
        public int DisableAutoPaperSize = 0;
        public PageHeaderEntity PageHeader;
        public PageFooterEntity PageFooter;
        private string[] TableElements = new string[] { "stable", "html" };
        private string[] BelowTableExcepttionElements = new string[] { "stable", "html", "jtable", "water" };
        /// <summary>
        /// Collects every "paging" item and every item with alwaysRender "1" from each page drawn;
        /// items are added before the show check, so hidden ones are included.
        /// </summary>
        public List<JObject> FixRenderItemList = new List<JObject>();
        /// <summary>
        /// Largest page count that any table or jtable on the page needs, reset to 1 unless
        /// pageFilter is "1"; drawers get it as CurrentTaskPageCount and printTaskCurrentPage as
        /// CurrentTaskPageScript.
        /// </summary>
        public int printTaskPageSize = 1;
        public int printTaskCurrentPage = 1;
        public int reTry = 0;
        /// <summary>
        /// Started by the BeginPrint handler and stopped by EndPrint to log how long rendering
        /// took.
        /// </summary>
        private Stopwatch renderWath = new Stopwatch();
        /// <summary>
        /// Maps CSS-style writing-mode values to WritingMode; a value not listed has no entry.
        /// </summary>
        private Dictionary<string, WritingMode> WritingModeDict = new Dictionary<string, WritingMode>
        {
            {"vertical-rl", WritingMode.VerticalRL },
            {"vertical-lr", WritingMode.VerticalLR }
        };
        /// <summary>
        /// Watermark opacity from the printer settings; StartPrint replaces any value below 1 with
        /// 100.
        /// </summary>
        public int WaterOpacity = 100;

        /// <summary>
        /// Handlers run in the order they were added, so for each page UnitTransform.SetPrintUnit
        /// prepares the Graphics before docToPrint_PrintPage draws on it.
        /// </summary>
        public BasePrintService()
        {
            docToPrint = new PrintDocument();
            docToPrint.BeginPrint += printDocument1_beginPrint;
            docToPrint.PrintPage += UnitTransform.SetPrintUnit;
            docToPrint.PrintPage += docToPrint_PrintPage;
            docToPrint.EndPrint += printDocument1_endPrint;
        }

        /// <summary>
        /// Settings are read only from arrays[0]; later page objects only supply items. An empty
        /// printData makes arrays[0] throw, and the catch turns that into a PrintException.
        /// </summary>
        public void StartPrint(string key, JArray printData)
        {
            try
            {
                this.key = key;
                // The timestamp is precise to the second, so two jobs started in the same second
                // get the same job id in SaveDB.
                this.jobId = DateTime.Now.ToString("yyyyMMddHHmmss") ?? "";
                this.arrays = printData;
                this.pageSize = arrays.Count;
                var ob = (JObject)arrays[0];
                string wst = string.IsNullOrEmpty(ob["width"]?.ToString()) ? "0" : ob["width"].ToString();
                string het = string.IsNullOrEmpty(ob["height"]?.ToString()) ? "0" : ob["height"].ToString();
                pageFilter = string.IsNullOrEmpty(ob["pageFilter"]?.ToString()) ? "0" : ob["pageFilter"]?.ToString();
                // StandardPrintController prints without the status dialog that PrintDocument
                // shows by default.
                StandardPrintController controller = new StandardPrintController();
                docToPrint.PrintController = controller;
                string printerName = ob["printerName"]?.ToString();
                if (!string.IsNullOrEmpty(printerName))
                {
                    printer = printerName;
                    docToPrint.PrinterSettings.PrinterName = printerName;
                }
                else
                {
                    // With no printerName in the job, the default printer is used. The settings
                    // cache keys below still use printerName, so they start with "-".
                    printer = docToPrint.PrinterSettings.PrinterName;
                }
                // Missing sizes fall back to "0", so a job without a height starts with y_height 0
                // and PrintData later uses the content height.
                y_width = UnitTransform.StrDataTransToPrintUnit(wst);
                y_height = UnitTransform.StrDataTransToPrintUnit(het);
                // Each per-printer setting is read from the cache under the printer name, a hyphen
                // and the setting name.
                DisableAutoPaperSize = MemoryCacheUtil<int>.Get($"{printerName}-DisableAutoPaperSize");
                // When DisableAutoPaperSize is 1 the printer keeps its own paper size and jwmsFlag
                // keeps its earlier value.
                if (DisableAutoPaperSize != 1)
                {
                    if (!ob.ContainsKey("jwms"))
                    {
                        // PaperSize takes whole hundredths of an inch. Convert.ToInt32 rounds to
                        // the nearest integer with ties going to even, so 850.5 becomes 850.
                        PaperSize papersize = new PaperSize("Custom", Convert.ToInt32(y_width), Convert.ToInt32(y_height));
                        docToPrint.DefaultPageSettings.PaperSize = papersize;
                        jwmsFlag = 0;
                    }
                    else
                    {
                        jwmsFlag = 1;
                    }
                }
                // Job offsets are added to the printer's calibrated offsets, which are cached in
                // millimetres; both are converted to inches before being summed.
                if (ob.ContainsKey("offsetTop") || ob.ContainsKey("offsetLeft"))
                {
                    string tempOffsetTop = string.IsNullOrEmpty(ob["offsetTop"]?.ToString()) ? "0" : ob["offsetTop"]?.ToString();
                    string tempOffsetLeft = string.IsNullOrEmpty(ob["offsetLeft"]?.ToString()) ? "0" : ob["offsetLeft"]?.ToString();
                    float offsetTop = UnitTransform.StrDataTransToInch(tempOffsetTop, "") + UnitTransform.StrDataTransToInch(MemoryCacheUtil<int>.Get($"{printerName}-OffsetTop").ToString(), "mm");
                    float offsetLeft = UnitTransform.StrDataTransToInch(tempOffsetLeft, "") + UnitTransform.StrDataTransToInch(MemoryCacheUtil<int>.Get($"{printerName}-OffsetLeft").ToString(), "mm");
                    // With OriginAtMargins the Graphics origin moves to the margin corner, so a
                    // positive margin shifts all drawing right or down by that amount.
                    docToPrint.OriginAtMargins = true;
                    if (offsetTop >= 0)
                    {
                        // Margins reject negative values, so a negative offset sets the margin to
                        // 0 and goes to y_offset or x_offset instead. The int cast truncates, so
                        // 12.7 becomes 12.
                        docToPrint.DefaultPageSettings.Margins.Top = (int)UnitTransform.TransInchToDOCPrintInch(offsetTop);
                    }
                    else
                    {
                        docToPrint.DefaultPageSettings.Margins.Top = 0;
                        y_offset = UnitTransform.TransInchToDOCPrintInch(offsetTop);
                    }
                    if (offsetLeft >= 0)
                    {
                        docToPrint.DefaultPageSettings.Margins.Left = (int)UnitTransform.TransInchToDOCPrintInch(offsetLeft);
                    }
                    else
                    {
                        docToPrint.DefaultPageSettings.Margins.Left = 0;
                        x_offset = UnitTransform.TransInchToDOCPrintInch(offsetLeft);
                    }
                }
                else
                {
                    // Without job offsets only the cached printer offsets apply, split between
                    // margins and x_offset/y_offset as above.
                    float offsetTop = UnitTransform.StrDataTransToInch(MemoryCacheUtil<int>.Get($"{printerName}-OffsetTop").ToString(), "");
                    float offsetLeft = UnitTransform.StrDataTransToInch(MemoryCacheUtil<int>.Get($"{printerName}-OffsetLeft").ToString(), "");
                    docToPrint.OriginAtMargins = true;
                    if (offsetTop >= 0)
                    {
                        docToPrint.DefaultPageSettings.Margins.Top = (int)UnitTransform.TransInchToDOCPrintInch(offsetTop);
                    }
                    else
                    {
                        docToPrint.DefaultPageSettings.Margins.Top = 0;
                        y_offset = UnitTransform.TransInchToDOCPrintInch(offsetTop);
                    }
                    if (offsetLeft >= 0)
                    {
                        docToPrint.DefaultPageSettings.Margins.Left = (int)UnitTransform.TransInchToDOCPrintInch(offsetLeft);
                    }
                    else
                    {
                        docToPrint.DefaultPageSettings.Margins.Left = 0;
                        x_offset = UnitTransform.TransInchToDOCPrintInch(offsetLeft);
                    }
                }
                logoTop = MemoryCacheUtil<int>.Get($"{printerName}-LogoTop");
                logoBottom = MemoryCacheUtil<int>.Get($"{printerName}-LogoBottom");
                logoGray = MemoryCacheUtil<int>.Get($"{printerName}-LogoGray");
                IsScale = MemoryCacheUtil<int>.Get($"{printerName}-IsScale");
                ScalePercent = MemoryCacheUtil<int>.Get($"{printerName}-ScalePercent");//用户设置的输出比例
                WaterOpacity = MemoryCacheUtil<int>.Get($"{printerName}-WaterOpacity");
                if (WaterOpacity < 1)
                {
                    WaterOpacity = 100;
                }
                // An 80-character key keeps only its first 50 characters as the document name.
                string title = key.Length > 50 ? key.Substring(0, 50) : key;
                docToPrint.DocumentName = title;//最大50个字符
                logger.Info($"Key [{key}] start print by printer [{printer}] ");
                // Print runs synchronously: BeginPrint fires, then one PrintPage per page until
                // HasMorePages is false, then EndPrint, all before it returns.
                docToPrint.Print();
                SettingUtil.DebugLogRecord($"StartPrint end ...");
                docToPrint.Dispose();//这里如果不dispose ，会发生打印机连续打印时，启动打印会出问题
                SettingUtil.DebugLogRecord($"StartPrint dispose ...");
            }
            catch (Exception ex)
            {
                // print_flag is reset here just as endPrint resets it after the last page, so a
                // failed job does not leave it set.
                CommonFileds.print_flag = 0;
                logger.Error("Print process error:" + ex.Message);
                // An exception whose message starts with "JDE" is rethrown as it is. Any other is
                // wrapped in a PrintException: code JDE1000000 when its type name contains
                // Win32Exception, JDEx000000 otherwise.
                if (!ex.Message.StartsWith("JDE"))
                {
                    if (ex.GetType().Name.ToLower().Contains("win32exception"))
                    {
                        throw new exception.PrintException("JDE1000000", ex);
                    }
                    else
                    {
                        throw new exception.PrintException("JDEx000000", ex);
                    }
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Returns null after logging when the printer query throws, so a caller must check for
        /// null.
        /// </summary>
        private PaperSize GetPaperSize(string printer)
        {
            try
            {
                return PrintNames.GetPrinterPaperSize(printer);
            }
            catch (Exception ex)
            {
                logger.Error("Get Papaer Size error:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 每毫米是0.0393英寸
        /// 每英寸是25.4 mm,  单位数值的大小比率是（inch）：0.0393对（mm）1  
        /// </summary>
        /// <param name="value"></param>
        /// <param name="sourseUnit"></param>
        /// <param name="descUnit"></param>
        /// <returns></returns>
        public int ChangeUnit(float value, string sourseUnit = "mm", string descUnit = "in")
        {
            try
            {
                //打印单位转换为inch的转换比率
                float unitInch = 0.3937f;
                float mmInch = 0.0393f;
                // Converts millimetres to hundredths of an inch: 100 mm gives 100 × 0.0393 / 0.01
                // = 393. Convert.ToInt32 rounds, so 10 mm gives 39. Any exception is logged and
                // yields 0.
                float result = (float)((value * mmInch) / 0.01);
                return Convert.ToInt32(result);
            }
            catch (Exception ex)
            {
                logger.Error("Unit process error" + ex.Message);
                return 0;
            }

        }

        /// <summary>
        /// Per-page drawing hook, empty here. A derived class overrides it to draw on e.Graphics
        /// and to set e.HasMorePages, which decides whether PrintDocument asks for another page.
        /// </summary>
        public virtual void docToPrint_PrintPage(object sender, PrintPageEventArgs e)
        {

        }

        /// <summary>
        /// render begin
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void printDocument1_beginPrint(object sender, System.Drawing.Printing.PrintEventArgs e)
        {
            logger.Info($"Document begin render...");
            // The stopwatch runs from here until printDocument1_endPrint stops it.
            renderWath.Start();
        }

        /// <summary>
        /// 打印任务进入本地数据库
        /// </summary>
        /// <param name="status"></param>
        protected void SaveDB(string status)
        {
            // Each call opens its own helper on CommonFileds.DB_PATH.
            SqLiteHelper sqliteHelper = new SqLiteHelper(CommonFileds.DB_PATH);
            // Values are embedded as SQL string literals, so text fields go through EscapeSql; a
            // key O'Neil becomes 'O''Neil'. pageSize is a number and is inserted without escaping.
            string sql = "insert into print_job (job_id,print_name,num,status,note) " +
                "VALUES('" + EscapeSql(jobId) + "','" + EscapeSql(printer) + "','" + pageSize.ToString() + "','" + EscapeSql(status) + "','" + EscapeSql(key) + "')";
            sqliteHelper.ExecuteQuery(sql);
        }

        private static string EscapeSql(string value)
        {
            // Each single quote is doubled; null stays null, and string concatenation then turns
            // it into an empty literal ''.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// 渲染结束
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void printDocument1_endPrint(System.Object sender, System.Drawing.Printing.PrintEventArgs e)
        {
            // The shared flag is cleared only once il has reached the number of page objects, so a
            // print that ends early leaves it set.
            if (il >= pageSize)
            {
                CommonFileds.print_flag = 0;
            }
            renderWath.Stop();
            logger.Info($"Document render end,Duration [{renderWath.ElapsedMilliseconds}]ms ");
        }

        /// <summary>
        /// 打印任务更新本地数据库
        /// </summary>
        /// <param name="status"></param>
        protected void UpdateDB(object status)
        {
        }

        /// <summary>
        /// 16进制颜色转换为RGB
        /// </summary>
        /// <param name="strHxColor"></param>
        /// <returns></returns>
        public static Color colorHx16toRGB(string strHxColor)
        {
            try
            {
                // Expects "#RRGGBB": characters 1–2, 3–4 and 5–6 are read as hex, so "#FF8000"
                // gives (255,128,0) and anything after the sixth digit is ignored. An empty, null
                // or too-short value, or one with non-hex digits, yields opaque black.
                if (strHxColor.Length == 0)
                    return Color.FromArgb(0, 0, 0);
                return Color.FromArgb(
                    int.Parse(strHxColor.Substring(1, 2), System.Globalization.NumberStyles.AllowHexSpecifier),
                    int.Parse(strHxColor.Substring(3, 2), System.Globalization.NumberStyles.AllowHexSpecifier),
                    int.Parse(strHxColor.Substring(5, 2), System.Globalization.NumberStyles.AllowHexSpecifier)
                    );
            }
            catch
            {
                return Color.FromArgb(0, 0, 0);
            }
        }

        /// <summary>
        /// 渲染数据
        /// </summary>
        /// <param name="g"></param>
        /// <param name="isPrintLight"></param>
        public void excutePrintData(Graphics g, int isPrintLight)
        {
            // il must be below arrays.Count, and the entry at that index must be a JSON object or
            // the cast throws.
            JObject ob = (JObject)arrays[il];
            PrintData(ob, g, isPrintLight);
        }

        /// <summary>
        /// 渲染数据
        /// </summary>
        /// <param name="g"></param>
        /// <param name="isPrintLight"></param>
        public void PrintData(JObject ob, Graphics g, int isPrintLight, int isView = 0)
        {
            // A non-array items value makes this cast throw before anything is drawn.
            JArray items = (JArray)ob["items"];
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            float scaleVal = 1;
            // The scale applies to everything drawn later on this Graphics: ScalePercent 80 gives
            // 0.8, so a 1000-unit layout is drawn 800 units wide.
            if (IsScale != 0)
            {
                scaleVal = ScalePercent / 100f;
                g.ScaleTransform(scaleVal, scaleVal);
            }
            // Clear paints the whole clip region white, whatever the transform.
            g.Clear(Color.White);
            // A page with no items is left blank; the job goes on with the next page.
            if (items == null || !(items.Count > 0))
            {
                logger.Info($"Key [{key}] no print item.");
            }
            else
            {
                // Items are drawn in ascending zIndex, so higher ones paint over lower ones.
                // OrderBy is stable, so equal zIndex values keep the job's order, and an item
                // without zIndex has a null key and sorts first.
                items = JArray.FromObject(
                         items.OrderBy(x => x["zIndex"]).ToList()
                     );
                // Only the first pageHeader item counts; when a page has none, PageHeader and
                // documentHeaderHeight keep their values from an earlier page.
                var curPageHeaderItem = items.Where(x => x["type"]?.ToString() == "pageHeader").FirstOrDefault();
                if (curPageHeaderItem != null)
                {
                    PageHeader = JsonConvert.DeserializeObject<PageHeaderEntity>(curPageHeaderItem.ToString());
                    documentHeaderHeight = UnitTransform.StrDataTransToPrintUnit(PageHeader.height);
                }
                var curPageFooterItem = items.Where(x => x["type"]?.ToString() == "pageFooter").FirstOrDefault();
                if (curPageFooterItem != null)
                {
                    PageFooter = JsonConvert.DeserializeObject<PageFooterEntity>(curPageFooterItem.ToString());
                    documentFooterHeight = UnitTransform.StrDataTransToPrintUnit(PageFooter.height);
                }
                // Tables of type "stable" and "html" are gathered in top order. They are laid out
                // here but drawn only after all other items.
                var tableGroup = items.Where(x => TableElements.Contains(x["type"]?.ToString())).OrderBy(x => UnitTransform.StrDataTransToPrintUnit(x["top"]?.ToString())).ToList();
                var jtableGroup = items.Where(x => x["type"]?.ToString() == "jtable").ToList();
                // maxHeight is the lowest item bottom: items at top 10 with height 20 and at top
                // 50 with height 5 give 55. It stands in for the page height when the job gave
                // none.
                float maxHeight = items.Max(x => UnitTransform.StrDataTransToPrintUnit(x["top"]?.ToString() ?? "0.0") + UnitTransform.StrDataTransToPrintUnit(x["height"]?.ToString() ?? "0.0"));
                var pagingGroup = items.Where(x => x["type"]?.ToString() == "paging").ToList();
                foreach (JObject eleItem in tableGroup)
                {
                    try
                    {
                        TablePlusPro tpp = new TablePlusPro();
                        string content = eleItem["content"]?.ToString();
                        // show is compared trimmed and lower-cased, so " False " also hides the
                        // item.
                        string show = eleItem["show"] == null ? "" : eleItem["show"]?.ToString().ToLower().Trim();
                        if (show == "false")
                        {
                            continue;
                        }
                        if (!string.IsNullOrEmpty(content))
                        {
                            // tab is a field, so after this loop it holds the last table built.
                            tab = new CreateTablePlus().CreateTable(content);
                            float top = UnitTransform.StrDataTransToPrintUnit(eleItem["top"]?.ToString() ?? "0.0");
                            float left = UnitTransform.StrDataTransToPrintUnit(eleItem["left"]?.ToString() ?? "0.0");
                            float width = UnitTransform.StrDataTransToPrintUnit(eleItem["width"]?.ToString() ?? "0.0");
                            // A tab.Width between 0 and 1 is treated as a fraction of the item
                            // width: width 400 and tab.Width 0.5 give 200.
                            if (tab.Width > 0 && tab.Width < 1)
                            {
                                width = width * tab.Width;
                            }
                            float height = UnitTransform.StrDataTransToPrintUnit(eleItem["height"]?.ToString() ?? "0.0");
                            string showHeader = eleItem["showHeader"] == null ? string.Empty : eleItem["showHeader"].ToString();
                            tab.Html = content;
                            tab.Type = eleItem["type"]?.ToString();
                            // A missing whiteSpace means "compress-wrap"; "nowrap" and an empty
                            // value both become "", and any other value reaches printTablePlus
                            // unchanged.
                            string tableCellOverflowStyle = (string)eleItem["whiteSpace"] == null ? "compress-wrap" : eleItem["whiteSpace"].ToString();
                            switch (tableCellOverflowStyle)
                            {
                                case "nowrap":
                                case "":
                                    tableCellOverflowStyle = "";
                                    break;
                                default:
                                    break;
                            }
                            // Once replaced, y_height keeps this value for the rest of the job.
                            if (y_height <= 0)
                            {
                                y_height = maxHeight;
                            }
                            printTablePlus.cellMode = tableCellOverflowStyle;
                            // The page count the table needs at this width and height;
                            // printTaskPageSize keeps the largest seen so far.
                            tab.PageCount = printTablePlus.CalTablePage(g, tab, width, height, y_height);
                            printTaskPageSize = tab.PageCount > printTaskPageSize ? tab.PageCount : printTaskPageSize;
                            if (tab.PageFilter == 1 && jwmsFlag == 1)//优化快速批量打印
                            {
                                pageFilter = "1";
                            }
                            tpp.Table = tab;
                            // In jwms mode the table keeps the item's own height. Otherwise it may
                            // run to 2 units above the page bottom: y_height 1100 and top 300 give
                            // 798.
                            if (jwmsFlag == 1)
                            {
                                tpp.Height = height;
                            }
                            else
                            {
                                tpp.Height = y_height - top - 2.0f;
                            }
                            tpp.Width = width;
                            tpp.Left = left;
                            tpp.Top = top;
                            tpp.ShowHeader = showHeader;
                            tpp.CellMode = tableCellOverflowStyle;
                            // The table leaves items, so the generic loop below does not draw it,
                            // and joins listTablePlus, which outlives this call.
                            items.Remove(eleItem);
                            listTablePlus.Add(tpp);
                        }
                    }
                    catch (Exception te)
                    {
                        logger.Error(string.Format("Process table error:{0} {1}{2}{3}", te.GetType(), te.Message, Environment.NewLine, eleItem));
                    }
                }
                foreach (JObject eleItem in jtableGroup)
                {
                    // Jtables are only measured here for the task page count; they are drawn in
                    // the generic loop.
                    var jtableProcess = new JtableProcess(eleItem, g, y_height, documentHeaderHeight, documentFooterHeight);
                    var curPageCount = jtableProcess.CalTablePageSize();
                    if (curPageCount > printTaskPageSize)
                    {
                        printTaskPageSize = curPageCount;
                    }
                }
                // Unless pageFilter is "1", drawers see a one-page task whatever the tables
                // measured.
                if (pageFilter != "1")
                {
                    printTaskPageSize = 1;
                }
                //处理pageHeader,确定是否有类型为页眉的
                if (PageHeader != null && documentHeaderHeight > 0 && PageHeader.children.Count > 0)
                {
                    // Header children are drawn with IsPrintLight fixed at 1 instead of the
                    // caller's value, and with Key defaulting to "" when key is null.
                    foreach (JObject item in PageHeader.children)
                    {
                        string type = item["type"].ToString();
                        try
                        {
                            // Child tops become absolute by adding the header's top, once, on the
                            // page that brings the header. If a value is not numeric, the original
                            // top is kept.
                            if (curPageHeaderItem != null)
                            {
                                item["top"] = Convert.ToSingle(item["top"]?.ToString()) + Convert.ToSingle(PageHeader.top);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // Only the top adjustment is inside the try; the type read and the drawer
                        // lookup by lower-cased type are outside it.
                        GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[type.ToLower()], g, item, new PageEntity()
                        {
                            Key = key ?? "",
                            IsPrintLight = 1,
                            CurrentPage = il,
                            PageCount = pageSize,
                            PageWidth = y_width,
                            PageHeight = y_height,
                            OffsetX = x_offset,
                            OffsetY = y_offset,
                            WaterOpacity = WaterOpacity,
                            logoTop = logoTop,
                            logoBottom = logoBottom,
                            logoGray = logoGray,
                            CurrentTaskPageCount = printTaskPageSize,
                            CurrentTaskPageScript = printTaskCurrentPage
                        });
                    }
                }
                //处理pageFooter,确定是否有类型为页脚的
                if (PageFooter != null && documentFooterHeight > 0 && PageFooter.children.Count > 0)
                {
                    // Footer children follow the same rules as header children.
                    foreach (JObject item in PageFooter.children)
                    {
                        string type = item["type"].ToString();
                        try
                        {
                            if (curPageFooterItem != null)
                            {
                                // The footer top is added once, on the page that brings the footer
                                // item: a child with top 5 under a footer at top 1000 ends up at
                                // 1005.
                                item["top"] = Convert.ToSingle(item["top"]?.ToString()) + Convert.ToSingle(PageFooter.top);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[type.ToLower()], g, item, new PageEntity()
                        {
                            Key = key ?? "",
                            IsPrintLight = 1,
                            CurrentPage = il,
                            PageCount = pageSize,
                            PageWidth = y_width,
                            PageHeight = y_height,
                            OffsetX = x_offset,
                            OffsetY = y_offset,
                            WaterOpacity = WaterOpacity,
                            logoTop = logoTop,
                            logoBottom = logoBottom,
                            logoGray = logoGray,
                            CurrentTaskPageCount = printTaskPageSize,
                            CurrentTaskPageScript = printTaskCurrentPage
                        });
                    }
                }
                // i numbers items for the debug log and counts skipped items too; the table pass
                // continues the numbering from there.
                int i = 0;
                foreach (JObject eleItem in items)
                {
                    i++;
                    try
                    {
                        string type = eleItem["type"].ToString();
                        string alwaysRender = eleItem["alwaysRender"]?.ToString();
                        // The item is recorded before the show and drawer checks, so hidden or
                        // undrawable paging items are listed as well.
                        if (type == "paging" || alwaysRender == "1")
                        {
                            FixRenderItemList.Add(eleItem);
                        }
                        string show = eleItem["show"] == null ? "" : eleItem["show"]?.ToString().ToLower().Trim();
                        if (show == "false")
                        {
                            continue;
                        }
                        // An item is drawn only if its type is a drawer key both as written and,
                        // in the check below, in lower case.
                        if (string.IsNullOrEmpty(type) || !PrintItemDictMap.ElementDrawerDict.ContainsKey(type))
                        {
                            continue;
                        }
                        // In jwms mode a code39 barcode is switched to code128 on the item itself
                        // before it is drawn.
                        if (type == "barcode" && jwmsFlag == 1)
                        {
                            if (eleItem.ContainsKey("format") && eleItem["format"].ToString() == "code39")
                            {
                                eleItem["format"] = "code128";
                            }
                        }
                        if (PrintItemDictMap.ElementDrawerDict.ContainsKey(type.ToLower()))
                        {
                            SettingUtil.DebugLogRecord($"【{key}】Render item[{i}] type=\"{type}\"");
                            if (type != "jtable")
                            {
                                GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[type.ToLower()], g, eleItem, new PageEntity()
                                {
                                    Key = key,
                                    IsPrintLight = isPrintLight,
                                    CurrentPage = il,
                                    PageCount = pageSize,
                                    PageWidth = y_width,
                                    PageHeight = y_height,
                                    OffsetX = x_offset,
                                    OffsetY = y_offset,
                                    WaterOpacity = WaterOpacity,
                                    logoTop = logoTop,
                                    logoBottom = logoBottom,
                                    logoGray = logoGray,
                                    CurrentTaskPageCount = printTaskPageSize,
                                    CurrentTaskPageScript = printTaskCurrentPage
                                });
                            }
                            else
                            {
                                // A jtable drawer may return a JObject; non-null results are kept
                                // in listJtable, which lasts across pages.
                                JObject response = GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[type.ToLower()], g, eleItem, new PageEntity()
                                {
                                    Key = key,
                                    IsPrintLight = isPrintLight,
                                    CurrentPage = il,
                                    PageCount = pageSize,
                                    PageWidth = y_width,
                                    PageHeight = y_height,
                                    OffsetX = x_offset,
                                    OffsetY = y_offset,
                                    WaterOpacity = WaterOpacity,
                                    logoTop = logoTop,
                                    logoBottom = logoBottom,
                                    logoGray = logoGray,
                                    CurrentTaskPageCount = printTaskPageSize,
                                    CurrentTaskPageScript = printTaskCurrentPage
                                });
                                if (response != null)
                                {
                                    listJtable.Add(response);
                                }
                            }
                        }
                    }
                    catch (Exception te)
                    {
                        // A failing item is logged with its JSON, and the loop goes on to the next
                        // item.
                        logger.Error(string.Format("Key [{0}] item render error:{1} {2}{3}{4}", key, te.GetType(), te.Message, eleItem, Environment.NewLine));
                    }
                }
                // Tables are drawn last, including those carried over from earlier pages, so they
                // cover any item in their area whatever its zIndex.
                if (listTablePlus.Count > 0)
                {
                    for (int j = 0; j < listTablePlus.Count; j++)
                    {
                        try
                        {
                            var table = listTablePlus[j];
                            TablePlus printTable = table.Table;
                            // pintTableData gets the table by ref and may replace it, so the
                            // header rows are taken first. They are put back when the table
                            // continues and ShowHeader is "1", so the next page repeats the
                            // header.
                            List<Tr> theadRows = null;
                            if (printTable.Thead != null)
                            {
                                theadRows = printTable.Thead.Rows;
                            }
                            printTablePlus.cellMode = table.CellMode;
                            SettingUtil.DebugLogRecord($"【{key}】render item[{i + j + 1}] type=\"{printTable.Type}\"");
                            printTablePlus.pintTableData(g, ref printTable, table.Left, table.Top, table.Width, table.Height);
                            if (printTable.IsNext && table.ShowHeader == "1" && theadRows != null && theadRows.Count > 0)
                            {
                                printTable.Thead.Rows = theadRows;
                            }
                            // With pageFilter "0" every table ends on this page, whatever rows are
                            // left.
                            if (pageFilter == "0")
                            {
                                printTable.IsNext = false;
                            }
                            listTablePlus[j].Table = printTable;
                            // Items tied to a table are drawn only on the page where the table
                            // ends. These PageEntity objects carry no logo or task page values.
                            if (!printTable.IsNext && table.ItemBelowTable.Count > 0)
                            {
                                // The loop walks a copy because each item is removed from the list
                                // after its attempt, so an item that fails is not tried again.
                                var newItemBelowTableGroup = table.ItemBelowTable.ToList();
                                foreach (JObject eleItem in newItemBelowTableGroup)
                                {
                                    try
                                    {
                                        string type = eleItem["type"].ToString();
                                        if (string.IsNullOrEmpty(type) || !PrintItemDictMap.ElementDrawerDict.ContainsKey(type))
                                        {
                                            continue;
                                        }
                                        SettingUtil.DebugLogRecord($"【{key}】render table-related item type=\"{type}\" ");
                                        GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[type.ToLower()], g, eleItem, new PageEntity()
                                        {
                                            Key = key,
                                            IsPrintLight = isPrintLight,
                                            CurrentPage = il,
                                            PageCount = pageSize,
                                            PageWidth = y_width,
                                            PageHeight = y_height,
                                            OffsetX = x_offset,
                                            OffsetY = y_offset,
                                            WaterOpacity = WaterOpacity
                                        });
                                    }
                                    catch (Exception te)
                                    {
                                        logger.Error(string.Format("Table related item render error:{0} {1}{2}{3}", te.GetType(), te.Message, Environment.NewLine, eleItem));
                                    }
                                    table.ItemBelowTable.Remove(eleItem);
                                }
                            }
                        }
                        catch (Exception te)
                        {
                            logger.Error(string.Format("Print table error:{0} {1}{2}{3}", te.GetType(), te.Message, Environment.NewLine, listTablePlus[j].Table.Html));
                        }
                    }
                    // A table stays in listTablePlus for the next PrintData call while it has rows
                    // left or items still to draw below it.
                    listTablePlus.RemoveAll(t => t.Table.IsNext == false && (t.ItemBelowTable == null || t.ItemBelowTable.Count == 0));

                }
            }
        }

        /// <summary>
        /// DrawingVertical
        /// </summary>
        /// <param name="value"></param>
        /// <param name="g"></param>
        /// <param name="font"></param>
        /// <param name="stringFormat"></param>
        /// <param name="brush"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="left"></param>
        /// <param name="top"></param>
        /// <param name="writingMode"></param>
        private void DrawVerticalArrangementFont(string value, Graphics g, Font font, StringFormat stringFormat, Brush brush, float width, float height, float left, float top, WritingMode writingMode)
        {
            // Characters are written top to bottom one at a time: x is the height used in the
            // current column, hang the row within it and lie the column index.
            float x = 0; //正在使用的宽度
            int hang = 0; //当前行数
            int lie = 0; //当前列数
            char[] chars = value.ToCharArray();
            var listFontWidth = new List<float>();
            for (var i = 0; i < chars.Length; i++)
            {
                var widthFont = g.MeasureString(chars[i].ToString(), font);
                listFontWidth.Add(widthFont.Width);
            }

            // Every column is as wide as the widest character; an empty value makes Max throw.
            var pFontWidth = listFontWidth.ToArray().Max();
            for (int i = 0; i < chars.Length; i++)  //在文本显示框规定高度内容，一个字一个字的写 ，  一个字写完了，序号递增一次
            {
                //字体高度的和超过整体高度
                if (x >= height)
                {
                    // A new column starts only when the height already used reaches the box
                    // height, so a character is placed as long as the space before it fits. With
                    // rows of 16 and a height of 40, a column holds three characters (16, 32, then
                    // 48).
                    hang = 0;
                    lie++;
                }
                var fontSizeF = g.MeasureString(chars[i].ToString(), font);

                switch (writingMode)
                {
                    case WritingMode.VerticalLR:
                        g.DrawString(chars[i].ToString(), font, brush, new PointF(left + lie * pFontWidth, top + fontSizeF.Height * hang), stringFormat);
                        break;
                    case WritingMode.VerticalRL:
                        // VerticalRL places column n at left + width − (n + 1) × pFontWidth: width
                        // 100, pFontWidth 12 and column 1 give left + 76.
                        g.DrawString(chars[i].ToString(), font, brush, new PointF(left + width - (lie + 1) * pFontWidth, top + fontSizeF.Height * hang), stringFormat);
                        break;
                    default:
                        break;
                }

                // The row height is rounded up before multiplying, so a height of 15.3 counts as
                // 16.
                x = Convert.ToSingle(Math.Ceiling(fontSizeF.Height) * (hang + 1));

                hang++;
            }
            // The StringFormat passed in is disposed here, so a caller must not use it afterwards.
            stringFormat.Dispose();
        }

        /// <summary>
        /// 根据矩形框大小来调整字体大小(适用于多行文本)
        /// </summary>
        /// <param name="font">初始时设置的字体</param>
        /// <param name="content">要绘制的文字内容</param>
        /// <param name="rectWidth">矩形框宽度</param>
        /// <param name="rectHeight">矩形框高度</param>
        /// <returns></returns>
        private void AutoScaleForMulti(ref Font font, string content, float rectWidth, float rectHeight, Graphics graphics, FontStyle fontStyle)
        {
            // The width is fixed and the height unlimited, so MeasureString reports how many lines
            // the wrapped text needs at this width.
            SizeF sizef = new SizeF(rectWidth, float.MaxValue);
            //记录字体开始时的大小.得到字体的高度  
            float tSize = font.Size;
            int charFitted, linesFilled;
            graphics.MeasureString(content, font, sizef, StringFormat.GenericTypographic, out charFitted, out linesFilled);
            float itemHeight = font.GetHeight(graphics);
            // Text height is the line count times the font's line height on this Graphics.
            float textHeight = linesFilled * itemHeight;
            while (textHeight > rectHeight)
            {
                // The caller's font is disposed and replaced through ref; each smaller font uses a
                // fixed family with fontStyle, not the original family.
                font.Dispose();
                tSize = tSize - 0.5f;
                // The size drops by 0.5 each round, so from 12 it tries 11.5, 11 and so on until
                // the wrapped lines fit rectHeight; at 0 or below the loop ends without creating a
                // new font.
                if (tSize <= 0)//如果已经最小了则退出  
                {
                    return;
                }
                font = new Font("黑体", tSize, fontStyle);
                graphics.MeasureString(content, font, sizef, StringFormat.GenericTypographic, out charFitted, out linesFilled);
                itemHeight = font.GetHeight(graphics);
                textHeight = linesFilled * itemHeight;
            }
        }

        /// <summary>
        /// Default for derived classes to override; here it returns 0 for any count.
        /// </summary>
        public virtual int getFlag(int count)
        {
            return 0;
        }
    }
}
