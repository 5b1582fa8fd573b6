/*
 * Prints jobs given as a JSON array of page objects by drawing each page's items onto a
 * System.Drawing PrintDocument. StartPrint takes paper size, printer name, margins and offsets
 * from the first page object and per-printer values from MemoryCacheUtil, sets up the shared
 * static document and calls Print, which raises BeginPrint, PrintPage and EndPrint. The PrintPage
 * handler here is virtual and empty, so any page drawing comes from an override that can call
 * excutePrintData, which passes page `il` of `arrays` to PrintData. PrintData clears the surface,
 * optionally scales it, and draws every entry of the page's "items" array according to its "type"
 * string (text, shapes, lines, images, barcodes, QR codes, logos, HTML tables). State flows
 * through instance fields: StartPrint must run before excutePrintData, because it fills `arrays`,
 * `pageSize`, the offsets and the logo, scale and watermark settings that PrintData reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd.Entity;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd.htmlTable;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.Interfaces;
using System.Reflection;
using TELVOVIO.OpenCloudPrint.Common.Utilities;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print
{
    /// <summary>
    /// Holds the per-job state shared by StartPrint, the PrintDocument event handlers and
    /// PrintData. Nothing in this class advances `il`, so it stays 0 unless other code changes it,
    /// and `bs` is filled lazily by the first HTML item drawn in bitmap mode.
    /// </summary>
    class BasePrintServiceBak
    {
        /// <summary>
        /// Static, so the log4net factory is built once per type, from Config\log4net.config under
        /// the application base directory rather than the current working directory.
        /// </summary>
        private static readonly ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), AppDescriptor.AppName);
        /// <summary>
        /// The logger is keyed by the declaring type, found through reflection on the running
        /// method.
        /// </summary>
        private static readonly ILog logger = log4NetFactory.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly Object Locker = new Object();
        private SqLiteHelper sqLiteHelper = new SqLiteHelper(CommonFileds.DB_PATH);
        /// <summary>
        /// Static, so every instance shares one PrintDocument; each constructor call replaces it
        /// with a new one that carries the handlers of the instance that created it.
        /// </summary>
        protected static PrintDocument docToPrint;
        protected TableToBitImage tableToBitImage = new TableToBitImage();
        protected TableToDraw tableToDraw = new TableToDraw();
        protected AnalysisHtml teH = new AnalysisHtml();
        protected PrintTable printTable = new PrintTable();
        protected Table table = null;
        public TablePlus tab = null;
        public JObject htmlOb;
        /// <summary>
        /// Bitmaps rendered from an HTML item when PrintData runs with isPrintLight 0; built once
        /// and then indexed by `il`, one bitmap per page.
        /// </summary>
        protected List<Bitmap> bs;
        public PrintTablePlus tablePlus = new PrintTablePlus();
        protected CreateTablePlus createTablePlus = new CreateTablePlus();
        protected List<List<List<string>>> perRows = new List<List<List<string>>>();
        /// <summary>
        /// The job's pages; each element is cast to JObject when read, so anything else in the
        /// array throws at that point.
        /// </summary>
        protected JArray arrays;
        /// <summary>
        /// Current page index into `arrays` and `bs`; excutePrintData, the bitmap branch of
        /// PrintData and printDocument1_endPrint all read it.
        /// </summary>
        protected int il = 0;
        /// <summary>
        /// Number of page objects in the job, set by StartPrint and compared with `il` when
        /// printing ends.
        /// </summary>
        protected int pageSize = 1;
        protected string jobId = "";
        protected string printer = "";
        protected string key = "";
        /// <summary>
        /// Paper width and height, converted with UnitTransform.StrDataTransToPrintUnit; `y_height`
        /// also limits the height given to HTML tables drawn in light mode.
        /// </summary>
        protected float y_width = 0;
        public float y_height = 0;
        /// <summary>
        /// Set by StartPrint only when the combined offset is negative, because page margins cannot
        /// go below 0; PrintData adds them to every item's left and top instead.
        /// </summary>
        public float x_offset = 0;
        public float y_offset = 0;
        /// <summary>
        /// A value of 1 lets PrintData draw "logo" items whose position is "top" (logoTop) or
        /// "bottom" (logoBottom); any other value hides them.
        /// </summary>
        public int logoTop = 0;
        public int logoBottom = 0;
        /// <summary>
        /// When nonzero, PrintData scales the whole page by ScalePercent / 100 before drawing.
        /// </summary>
        public int IsScale = 0;//是否等比缩放
        public int ScalePercent = 100;//缩放比例
        public string pageFilter = "0";
        /// <summary>
        /// Alpha for "water" items; StartPrint replaces values below 1 with 100, and a cached value
        /// above 255 makes Color.FromArgb throw for those items, which PrintData logs per item.
        /// </summary>
        public int WaterOpacity = 100;//水印透明度
        /// <summary>
        /// Rotation for barcode items by their "rotate" string; any other value, including empty or
        /// "0deg", leaves the generated barcode unrotated.
        /// </summary>
        private Dictionary<string, RotateFlipType> BarCodeRotateDict = new Dictionary<string, RotateFlipType>() {{"90deg",RotateFlipType.Rotate90FlipNone},
            {"180deg",RotateFlipType.Rotate180FlipNone},{"270deg",RotateFlipType.Rotate270FlipNone} };

        private Dictionary<string, WritingMode> WritingModeDict = new Dictionary<string, WritingMode>() {
            {"vertical-rl",WritingMode.VerticalRL},
            { "vertical-lr",WritingMode.VerticalLR} 
        };
        /// <summary>
        /// Handlers on a multicast event run in subscription order, so UnitTransform.SetPrintUnit
        /// runs on each PrintPage before docToPrint_PrintPage draws.
        /// </summary>
        public BasePrintServiceBak()
        {
            docToPrint = new PrintDocument();
            docToPrint.BeginPrint += printDocument1_beginPrint;//添加开始打印时的处理方法 
            docToPrint.PrintPage += UnitTransform.SetPrintUnit;
            docToPrint.PrintPage += docToPrint_PrintPage;//添加打印页面时的处理方法 
            docToPrint.EndPrint += printDocument1_endPrint;//添加结束打印时的处理方法 
        }

        /// <summary>
        /// Reads every setting from arrays[0] only, so all pages of a job share one paper size,
        /// printer, offset set and cached settings. An empty array makes arrays[0] throw, which the
        /// catch turns into a new Exception. Print runs the BeginPrint, PrintPage and EndPrint
        /// handlers before it returns, and the shared document is disposed right afterwards.
        /// </summary>
        public void StartPrint(string key,JArray printData)
        {
            try
            {
                this.key = key;
                // The job id is a timestamp to the second, so two jobs started within the same
                // second get the same id in SaveDB.
                this.jobId = DateTime.Now.ToString("yyyyMMddHHmmss") ?? "";
                arrays = printData;
                pageSize = arrays.Count();
                JObject __json = (JObject)arrays[0];
                // Missing or empty "pageFilter" becomes "0".
                pageFilter = String.IsNullOrEmpty(__json["pageFilter"]?.ToString()) ? "0" : __json["pageFilter"]?.ToString();
                //获取纸张的大小
                var y_w = String.IsNullOrEmpty(__json["width"]?.ToString()) ? "0" : __json["width"].ToString();
                var y_w_height = String.IsNullOrEmpty(__json["height"]?.ToString())?"0": __json["height"].ToString();
                // Missing or empty width and height reach the converter as "0".
                y_width = UnitTransform.StrDataTransToPrintUnit(y_w);
                y_height = UnitTransform.StrDataTransToPrintUnit(y_w_height);
                //初始化纸张相关参数
                var inti = new StandardPrintController();
                docToPrint.PrintController = inti;
                //根据云打印客户端初始化设置的打印机进行初始化设置
                var pname = __json["printerName"]?.ToString();
                // With no "printerName" the document keeps the printer PrinterSettings starts
                // with, and that name is recorded for logging and SaveDB.
                if (!string.IsNullOrEmpty(pname))
                {
                    this.printer = pname;
                    docToPrint.PrinterSettings.PrinterName = pname;
                }
                else
                {
                    this.printer = docToPrint.PrinterSettings.PrinterName;
                }

                // When the page object has a "jwms" key the paper size is left as the printer's
                // own; otherwise a custom size is set.
                if (!__json.ContainsKey("jwms"))//1.2.7.4 因主副屏座标距不一致 偏移量打印时不自定义纸张   1.2.8.6
                {
                    // PaperSize takes whole hundredths of an inch, so the converted sizes are
                    // rounded by Convert.ToInt32, which rounds halves to even (210.5 becomes 210).
                    PaperSize ph = new PaperSize("Custom", Convert.ToInt32(y_width), Convert.ToInt32(y_height));
                    docToPrint.DefaultPageSettings.PaperSize = ph;
                }
                // When the job gives either offset, the job value (converted with an empty unit)
                // is added to the printer's cached offset (converted with "mm"); a missing or
                // empty job value counts as "0".
                if (__json.ContainsKey("offsetTop") || __json.ContainsKey("offsetLeft"))
                {
                    string y_offsetTop = String.IsNullOrEmpty(__json["offsetTop"]?.ToString()) ? "0" : __json["offsetTop"]?.ToString();
                    string x_offsetLeft = String.IsNullOrEmpty(__json["offsetLeft"]?.ToString()) ? "0" : __json["offsetLeft"]?.ToString();
                    // Cache keys are the printer name plus a suffix; when "printerName" is absent
                    // `pname` is null and the key is just "-OffsetTop", because concatenating null
                    // with a string yields the suffix alone.
                    float _y_offsetTop = UnitTransform.StrDataTransToInch(y_offsetTop, "") + UnitTransform.StrDataTransToInch(MemoryCacheUtil<int>.Get(pname + "-OffsetTop").ToString(), "mm");
                    float _x_offsetLeft = UnitTransform.StrDataTransToInch(x_offsetLeft, "") + UnitTransform.StrDataTransToInch(MemoryCacheUtil<int>.Get(pname + "-OffsetLeft").ToString(), "mm");
                   
                    // With OriginAtMargins the Graphics origin sits at the top-left margin, so a
                    // positive margin shifts every drawn item right or down by that amount.
                    docToPrint.OriginAtMargins = true;
                    // Margins are integers and cannot be negative, so a negative offset sets the
                    // margin to 0 and is kept in `y_offset` for PrintData to subtract from each
                    // item's top. If the conversion yields -10, an item at top 30 is drawn at 20.
                    if (_y_offsetTop >= 0)
                    {
                        // The cast truncates toward zero, so 12.9 becomes a margin of 12.
                        docToPrint.DefaultPageSettings.Margins.Top = (int)UnitTransform.TransInchToDOCPrintInch(_y_offsetTop);
                    }
                    else
                    {
                        docToPrint.DefaultPageSettings.Margins.Top = 0;
                        this.y_offset = UnitTransform.TransInchToDOCPrintInch(_y_offsetTop);
                    }
                    if (_x_offsetLeft >= 0)
                    {
                        docToPrint.DefaultPageSettings.Margins.Left = (int)UnitTransform.TransInchToDOCPrintInch(_x_offsetLeft);
                    }
                    else
                    {
                        docToPrint.DefaultPageSettings.Margins.Left = 0;
                        this.x_offset = UnitTransform.TransInchToDOCPrintInch(_x_offsetLeft);
                    }
                }
                else
                {
                    // Without job offsets only the printer's cached offsets are used, passed here
                    // with an empty unit argument instead of "mm".
                    float _y_offsetTop = UnitTransform.StrDataTransToInch(MemoryCacheUtil<int>.Get(pname + "-OffsetTop").ToString(), "");
                    float _x_offsetLeft = UnitTransform.StrDataTransToInch(MemoryCacheUtil<int>.Get(pname + "-OffsetLeft").ToString(), "");
                    docToPrint.OriginAtMargins = true;
                    if (_y_offsetTop >= 0)
                    {
                        docToPrint.DefaultPageSettings.Margins.Top = (int)UnitTransform.TransInchToDOCPrintInch(_y_offsetTop);
                    }
                    else
                    {
                        docToPrint.DefaultPageSettings.Margins.Top = 0;
                        this.y_offset = UnitTransform.TransInchToDOCPrintInch(_y_offsetTop);
                    }
                    if (_x_offsetLeft >= 0)
                    {
                        docToPrint.DefaultPageSettings.Margins.Left = (int)UnitTransform.TransInchToDOCPrintInch(_x_offsetLeft);
                    }
                    else
                    {
                        docToPrint.DefaultPageSettings.Margins.Left = 0;
                        this.x_offset = UnitTransform.TransInchToDOCPrintInch(_x_offsetLeft);
                    }
                }
                // Per-printer settings come from the memory cache, keyed by the printer name taken
                // from the page object.
                logoTop = MemoryCacheUtil<int>.Get(pname + "-LogoTop");
                logoBottom= MemoryCacheUtil<int>.Get(pname + "-LogoBottom");
                IsScale = MemoryCacheUtil<int>.Get(pname + "-IsScale");
                ScalePercent = MemoryCacheUtil<int>.Get(pname + "-ScalePercent");
                WaterOpacity= MemoryCacheUtil<int>.Get(pname + "-WaterOpacity");
                // Below 1 covers 0, so a printer with no stored opacity prints watermarks at alpha
                // 100 instead of invisibly.
                if (this.WaterOpacity < 1)
                {
                    this.WaterOpacity = 100;
                }
                // The document name is the job key, which is what the print queue shows for this
                // job.
                docToPrint.DocumentName = key;
                logger.Info($"任务【{key}】开始打印，打印机【{printer}】");
                docToPrint.Print();
                docToPrint.Dispose();

            }
            catch (Exception e)
            {
                // Clears the same CommonFileds.print_flag that printDocument1_endPrint clears
                // after the last page; the rethrown exception carries only the message, so the
                // full stack trace is kept only in the log.
                CommonFileds.print_flag = 0;
                logger.Error("base打印异常" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "\n" + e.ToString());
                throw new Exception("base打印异常" + e.Message);
            }
        }

        /// <summary>
        /// Converts millimetres to hundredths of an inch at 0.0393 in per mm: 100 mm gives 100 *
        /// 0.0393 / 0.01 = 393. Convert.ToInt32 throws on NaN or out-of-range values, and the catch
        /// logs that and returns 0.
        /// </summary>
        public int ChangeUnit(float value, string sourseUnit = "mm", string descUnit = "in")
        {
            try
            {
                var mm_to_in = 0.0393f;//1mm=0.0393in
                var p1 = (float)(value * mm_to_in / 0.01);//value(mm)=>x(pixel),x=(value*0.0393)/0.01(pixel)
                return Convert.ToInt32(p1);
            }
            catch (Exception ex)
            {
                logger.Error("单位转换错误" + ex.Message, ex);
                return 0;
            }
        }
        /// <summary>
        /// With this empty body nothing is drawn and HasMorePages stays false, so PrintDocument
        /// stops after one page unless an override draws pages through excutePrintData.
        /// </summary>
        public virtual void docToPrint_PrintPage(object sender, PrintPageEventArgs e) { }

        protected void printDocument1_beginPrint(object sender, PrintEventArgs e)
        {
        }

        /// <summary>
        /// Writes one print_job row with the job id, printer name, page count, status and job key.
        /// SqlText doubles each single quote so a value like a'b is stored as a'b inside the
        /// literal; a null value concatenates as an empty string.
        /// </summary>
        protected void SaveDB(string status)
        {
            SqLiteHelper sqLiteHelper = new SqLiteHelper(CommonFileds.DB_PATH);
            string sql = "insert into print_job (job_id,print_name,num,status,note) VALUES('" + SqlText(jobId) + "','" + SqlText(printer) + "','" + pageSize + "','" + SqlText(status) + "','" + SqlText(key) + "')";
            sqLiteHelper.ExecuteQuery(sql);
        }

        /// <summary>
        /// Returns null for null input; otherwise every ' becomes ''.
        /// </summary>
        private static string SqlText(string value)
        {
            return value?.Replace("'", "''");
        }
     

        /// <summary>
        /// Clears print_flag only once `il` has reached `pageSize`; after StartPrint `pageSize` is
        /// at least 1, so the flag stays set while `il` is still 0.
        /// </summary>
        protected void printDocument1_endPrint(object sender, PrintEventArgs e)
        {
            if (il >= pageSize)
            {
                CommonFileds.print_flag = 0;
            }
        }
        protected void UpdateDB(Object status)
        {
        }

        /// <summary>
        /// Draws fixed texts and boxes at hard-coded positions on the given Graphics, whatever the
        /// job data; only `height` affects placement, by centring the first string vertically.
        /// </summary>
        protected void drawWater(Graphics g, float width, float height)
        {
            string str = "JWM水印";
            StringFormat drawFormat = new StringFormat();
            drawFormat.Alignment = StringAlignment.Center;

            var nFontSize = new Font("宋体", 60, FontStyle.Bold);
            SizeF s2 = g.MeasureString(str, nFontSize);
            float w2 = s2.Width;
            float h2 = s2.Height;
            float center2 = (width - w2) / 2;

            // With Alignment Center and a point, DrawString centres the text horizontally on x =
            // 200.
            var lttPoint = new PointF(200, (height - h2) / 2);
            SolidBrush m_Brush = new SolidBrush(Color.FromArgb(150, 90, 90, 90));
            g.DrawString(str, nFontSize, m_Brush, lttPoint, drawFormat);
            drawFormat.Dispose(); //释放资源

            Font boldFont = new Font("黑体", 18, FontStyle.Bold);
            SizeF sizeF = g.MeasureString("特快送", boldFont);
            int strWidth = (int)sizeF.Width;
            int strHeight = (int)sizeF.Height;
            SolidBrush brush = new SolidBrush(Color.FromArgb(255, 0, 0, 0));
            // The filled box starts at y 80 and the white text rectangle at y 82, so the
            // bottom-aligned text sits 2 units lower than the box.
            Rectangle blackRect = new Rectangle(20, 80, strWidth + 5, strHeight);
            g.FillRectangle(brush, blackRect);
            StringFormat stringFormatBottom = new StringFormat();
            stringFormatBottom.LineAlignment = StringAlignment.Far;////底对齐 StringAlignment.Far
            stringFormatBottom.Alignment = StringAlignment.Center;
            Rectangle strRect = new Rectangle(20, 82, strWidth + 5, strHeight);
            g.DrawString("特快送", boldFont, new SolidBrush(Color.FromArgb(255, 255, 255, 255)), strRect, stringFormatBottom);

            Font regularFont = new Font("黑体", 18, FontStyle.Regular);
            Rectangle appointDesitination = new Rectangle(20, 150, 100, 80);
            Pen pen = new Pen(Color.Black, 2);
            g.DrawRectangle(pen, 20, 150, 100, 80);
            stringFormatBottom.Dispose();

            StringFormat stringFormat = new StringFormat(StringFormat.GenericTypographic);
            {
                stringFormat.LineAlignment = StringAlignment.Center;
                stringFormat.Alignment = StringAlignment.Center;
            }
            g.DrawString("指定", regularFont, new SolidBrush(Color.FromArgb(255, 0, 0, 0)), appointDesitination, stringFormat);


            Font appointFont = new Font("黑体", 18, FontStyle.Regular);
            PointF ponit = new PointF(10, 10);
            SizeF rectF = new SizeF(80, 70);
            g.DrawRectangle(pen, 10, 10, 80, 70);
            var p2 = new StringFormat(StringFormat.GenericTypographic);
            {
                p2.LineAlignment = StringAlignment.Center;
                p2.Alignment = StringAlignment.Center;
            }
            // Shrinks appointFont until the wrapped text fits 80 × 70, then draws it; the
            // measuring uses centred p2 while the drawing uses the plain typographic format.
            AutoSmallForMulti(ref appointFont, "指定字体绘制指定内容", rectF.Width, rectF.Height, g, FontStyle.Regular, p2);
            g.DrawString("指定字体绘制指定内容", appointFont, Brushes.Blue, new RectangleF(ponit, rectF), StringFormat.GenericTypographic);
            p2.Dispose();
        }
        /// <summary>
        /// Lowers the size by 0.5 until the single-line width fits rectWidth, recreating the font
        /// as bold in a fixed family; the caller's original Font is disposed and replaced through
        /// ref. There is no lower bound, so if the width can never be met the size reaches 0 and
        /// new Font throws.
        /// </summary>
        private void AutoSmall(ref Font f, string content, float rectWidth, Graphics g)
        {
            float fontSize = f.Size;
            SizeF contentWidth = g.MeasureString(content, f);
            while (contentWidth.Width > rectWidth)
            {
                f.Dispose();
                fontSize -= .5f; //每次缩小0.5
                f = new Font("黑体", fontSize, FontStyle.Bold);
                contentWidth = g.MeasureString(content, f);
            }
        }

        /// <summary>
        /// Wraps the text at rectWidth and estimates its height as lines filled × line height,
        /// lowering the size by 0.5 until that fits rectHeight. Each new font uses a fixed family,
        /// so the caller's family is not kept, and there is no lower size limit.
        /// </summary>
        private void AutoSmallForMulti(ref Font f, string content, float rectWidth, float rectHeight, Graphics g, FontStyle style)
        {
            SizeF layoutRect = new SizeF(rectWidth, float.MaxValue);
            float fontSize = f.Size;
            int charactersFitted;
            int linesFilled;
            g.MeasureString(content, f, layoutRect, StringFormat.GenericTypographic, out charactersFitted, out linesFilled);
            var f2 = f.GetHeight(g);
            float totalHeight = linesFilled * f2;
            while (totalHeight > rectHeight )
            {
                f.Dispose();
                fontSize -= .5f; //每次缩小0.5
                f = new Font("黑体", fontSize, style);
                g.MeasureString(content, f, layoutRect, StringFormat.GenericTypographic, out charactersFitted, out linesFilled);
                f2 = f.GetHeight(g);
                totalHeight = linesFilled * f2;
            }
        }
        /// <summary>
        /// Measures the wrapped height at a width truncated to an int and lowers the size in 0.25
        /// steps until it fits or the size reaches 0.25. The family name is read before the loop
        /// because `f` is disposed inside it. From 18 pt the loop runs at most 71 times, (18 −
        /// 0.25) / 0.25.
        /// </summary>
        private void AutoSmallForMulti(ref Font f, string content, float rectWidth, float rectHeight, Graphics g, FontStyle style, StringFormat fmtText)
        {
            float fontSize = f.Size;
            string familyName = f.FontFamily.Name;

            float layHeight = g.MeasureString(content, f, (int)rectWidth, fmtText).Height;
            while (layHeight > rectHeight && fontSize > .25f)
            {
                f.Dispose();
                fontSize -= .25f; //每次缩小0.25
                f = new Font(familyName, fontSize, style);
                layHeight = g.MeasureString(content, f, (int)rectWidth, fmtText).Height;
            }
        }

        /// <summary>
        /// Same 0.25-step shrinking as the overload above, but with no lower size limit.
        /// </summary>
        private void AutoSmallForNowrap(ref Font f, string content, float rectWidth, float rectHeight, Graphics g, FontStyle style, StringFormat fmtText)
        {
            float fontSize = f.Size;

            float layHeight = g.MeasureString(content, f, (int)rectWidth, fmtText).Height;
            while (layHeight > rectHeight)
            {
                f.Dispose();
                fontSize -= .25f; //每次缩小0.25
                f = new Font(f.FontFamily, fontSize, style);
                layHeight = g.MeasureString(content, f, (int)rectWidth, fmtText).Height;
            }
        }

        /// <summary>
        /// For vertical text: the height is fixed at rectHeight and the width left unbounded, so
        /// the measured layout width, the number of vertical columns times their width, is compared
        /// with rectWidth, shrinking in 0.25 steps with no lower limit.
        /// </summary>
        private void AutoSmallForVerticalText(ref Font f, string content, float rectWidth, float rectHeight, Graphics g, FontStyle style, StringFormat fmt)
        {
            SizeF layoutRect = new SizeF(float.MaxValue, rectHeight);
            float fontSize = f.Size;

            int charactersFitted;
            int linesFilled;
            float layHeight = g.MeasureString(content, f, layoutRect, fmt, out charactersFitted, out linesFilled).Width;
            while (layHeight > rectWidth)
            {
                f.Dispose();
                fontSize -= .25f; //每次缩小0.25
                f = new Font(f.FontFamily, fontSize, style);
                layHeight = g.MeasureString(content, f, layoutRect, fmt, out charactersFitted, out linesFilled).Width;
            }
        }

        /// <summary>
        /// Expects "#RRGGBB": the first character is skipped and characters 1–6 are read as three
        /// hex pairs, so "#1A2B3C" gives (26, 43, 60). Empty input, null (whose Length throws) and
        /// anything too short or not hex, such as "#FFF", give black; characters after the seventh
        /// are ignored and alpha is always 255.
        /// </summary>
        public static System.Drawing.Color colorHx16toRGB(string strHxColor)
        {
            try
            {
                if (strHxColor.Length == 0)
                    return System.Drawing.Color.FromArgb(0, 0, 0);

                int red = int.Parse(strHxColor.Substring(1, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                int green = int.Parse(strHxColor.Substring(3, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                int blue = int.Parse(strHxColor.Substring(5, 2), System.Globalization.NumberStyles.AllowHexSpecifier);

                return System.Drawing.Color.FromArgb(red, green, blue);
            }
            catch
            {
                return System.Drawing.Color.FromArgb(0, 0, 0);
            }
        }

        /// <summary>
        /// Throws if called before StartPrint has set `arrays` or if `il` is past the last page.
        /// </summary>
        public void excutePrintData(Graphics g, int isPrintLight)
        {
            JObject ob = (JObject)arrays[il];
            PrintData(ob, g, isPrintLight);
        }

        /// <summary>
        /// isPrintLight picks how HTML items are drawn (1 draws a table directly, 0 draws a cached
        /// bitmap, any other value draws nothing for them), and a nonzero isView only replaces the
        /// barcode bar width with the cached picture ratio.
        /// </summary>
        public void PrintData(JObject ob, Graphics g, int isPrintLight,int isView=0)
        {
            JArray item_array = (JArray)ob["items"];
            //高速、高质量
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.CompositingQuality = CompositingQuality.HighQuality;
           
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Scaling applies to every coordinate drawn afterwards: ScalePercent 80 gives r = 0.8,
            // so an item at x 100 lands at 80, and a cached ScalePercent of 0 gives r = 0.
            var r = 1f;
            if (IsScale != 0)
            {
                r = ScalePercent / 100.0f;
                g.ScaleTransform(r, r);
            }
            // Clear erases anything already drawn on this Graphics before the items are drawn.
            g.Clear(Color.White);
            // Each item is handled in its own try, so one bad item is logged and the rest still
            // draw; a missing "items" array or an element that is not an object throws before the
            // try and reaches the caller.
            foreach (JObject item in item_array)
            {
                try
                {
                    // A missing "type" throws here and is logged by the per-item catch.
                    string type = item["type"].ToString();
                    string debug_ct = item["content"] == null ? "" : item["content"].ToString();
                    string debug_left = String.IsNullOrEmpty(item["left"]?.ToString()) ? "0" : item["left"].ToString();
                    string debug_top = String.IsNullOrEmpty(item["top"]?.ToString()) ? "0" : item["top"].ToString();
                    // Negative offsets that could not become margins are added here; a positive
                    // offset is already applied through the margins and so is not added again.
                    float x = this.x_offset < 0 ? UnitTransform.StrDataTransToPrintUnit(debug_left) + x_offset : UnitTransform.StrDataTransToPrintUnit(debug_left);
                    float y = this.y_offset < 0 ? UnitTransform.StrDataTransToPrintUnit(debug_top) + this.y_offset : UnitTransform.StrDataTransToPrintUnit(debug_top);
                    // Missing width or height become 0, which later Font sizing or layout branches
                    // then work with.
                    float width = String.IsNullOrEmpty(item["width"]?.ToString()) ? 0 : UnitTransform.StrDataTransToPrintUnit(item["width"].ToString());
                    float height = String.IsNullOrEmpty(item["height"]?.ToString()) ? 0 : UnitTransform.StrDataTransToPrintUnit(item["height"].ToString());
                    var font_family = "黑体";
                    var font_size = 18.0f;
                    switch (type)
                    {
                        // White bold text on a black bar. A missing "fontSize" gives size 0, and
                        // new Font throws for it, so such items are only logged.
                        case "backgroundtext":
                            font_family = item["fontName"] != null ? item["fontName"].ToString() : "黑体";
                            font_size = item["fontSize"] == null ? 0 : (float)item["fontSize"];
                            var background_color = (string)item["backgroundColor"];
                            var fore_color = (string)item["foreColor"];
                            Font fc = new Font(font_family, font_size, FontStyle.Bold);
                            StringFormat sf_mr = new StringFormat();
                            {
                                sf_mr.FormatFlags = StringFormatFlags.NoClip;
                                sf_mr.Alignment = StringAlignment.Center;
                            }
                            var s=g.MeasureString(debug_ct, fc);
                            var layoutRectangle = new SizeF(width, float.MaxValue);
                            var f_w = s.Width;
                            var f_h = s.Height;
                            int charactersFitted;
                            int linesFilled;
                            // When the text wraps at `width` into more than one line, the bar
                            // moves up by half a single-line height and doubles in height: with
                            // f_h 20 and y 100 it becomes y 90 and height 40. Three or more lines
                            // still get only the doubled height.
                            g.MeasureString(debug_ct, fc, layoutRectangle,sf_mr,out charactersFitted, out linesFilled);
                            y = linesFilled > 1 ? y - (f_h / 2) : y;
                            f_h = linesFilled > 1 ? f_h*2 : f_h;
                            SolidBrush brush_mr = new SolidBrush(Color.FromArgb(255, 0, 0, 0));
                            RectangleF blackRect_mr = new RectangleF(x, y, width, f_h);
                            g.FillRectangle(brush_mr, blackRect_mr);
                            brush_mr.Dispose();
                            // The text rectangle is 2 units below the bar so the white text sits
                            // slightly lower within it.
                            RectangleF whiteState_mr = new RectangleF(x, y+2, width, f_h);
                            g.DrawString(debug_ct, fc, new SolidBrush(Color.FromArgb(255, 255, 255, 255)), whiteState_mr, sf_mr);
                            sf_mr.Dispose();
                            break;
                        // Same line measuring and shifting as "backgroundtext", but the bold text
                        // is drawn in black with no filled bar.
                        case "backgroundwhite":
                            font_family = item["fontName"] != null ? item["fontName"].ToString() : "黑体";
                            font_size = item["fontSize"] == null ? 0 : (float)item["fontSize"];
                            var wbackground_color = (string)item["backgroundColor"];
                            var wfore_color = (string)item["foreColor"];
                            StringFormat sf_mrs = new StringFormat();
                            {
                                sf_mrs.FormatFlags = StringFormatFlags.NoClip;
                                sf_mrs.Alignment = StringAlignment.Center;
                            }
                            Font fcs = new Font(font_family, font_size, FontStyle.Bold);
                            var ss = g.MeasureString(debug_ct, fcs);
                            var layoutRectangles = new SizeF(width, float.MaxValue);
                            var f_ws = ss.Width;
                            var f_rs = ss.Height;
                            int charactersFitteds;
                            int linesFilleds;
                            g.MeasureString(debug_ct, fcs, layoutRectangles, sf_mrs, out charactersFitteds, out linesFilleds);
                            y = linesFilleds > 1 ? y - (f_rs / 2) : y;
                            f_rs = linesFilleds > 1 ? f_rs * 2 : f_rs;
                            RectangleF whiteState_mrs = new RectangleF(x, y, width, f_rs);
                            g.DrawString(debug_ct, fcs, new SolidBrush(Color.FromArgb(255, 0,0,0)), whiteState_mrs, sf_mrs);
                            sf_mrs.Dispose();
                            break;
                        // Grey bold text whose alpha comes from WaterOpacity, drawn centred in the
                        // item rectangle made 4 units taller.
                        case "water":
                            var waterAlpha=WaterOpacity;//水印的透明度
                            font_family = item["fontName"] != null ? item["fontName"].ToString() : "黑体";
                            font_size = item["fontSize"] == null ? 0 : (float)item["fontSize"];
                            StringFormat drawFormat = new StringFormat();
                            drawFormat.Alignment = StringAlignment.Center;

                            Font nFontSize = new Font(font_family, font_size, FontStyle.Bold);
                            SolidBrush m_Brush = new SolidBrush(Color.FromArgb(waterAlpha,70,70,70));
                            RectangleF lttPoint = new RectangleF(x, y, width, height+4);
                            g.DrawString(debug_ct, nFontSize, m_Brush, lttPoint, drawFormat);
                            m_Brush.Dispose();
                            break;
                        case "line":
                            var lineStyle = item["lineStyle"]?.ToString();
                            // The width may carry a "px" suffix, which is stripped before parsing;
                            // a missing "length" makes float.Parse throw, which the per-item catch
                            // logs.
                            var lineWidth = item["lineWidth"]?.ToString() ?? "1";
                            var length = item["length"]?.ToString();
                            var orient = item["orient"]?.ToString();
                            var solidPen = new Pen(Color.Black, float.Parse(lineWidth.Replace("px", "").Trim()));
                            #region 画线条
                            // A missing or unknown style falls through the default label to solid.
                            switch (lineStyle?.ToLower())
                            {
                                case "dotted":
                                    solidPen.DashStyle = DashStyle.Dot;
                                    break;
                                case "dashed":
                                    solidPen.DashStyle = DashStyle.Dash;
                                    break;
                                default:
                                case "solid":
                                    solidPen.DashStyle = DashStyle.Solid;
                                    break;
                            }

                            // "v" draws downward from (x, y); any other orient draws to the right.
                            // The length is used as parsed, without the UnitTransform conversion
                            // applied to x and y.
                            if ("v".Equals(orient))
                            {
                                g.DrawLine(solidPen, x, y, x, y + float.Parse(length));
                            }
                            else
                            {
                                g.DrawLine(solidPen, x, y, x + float.Parse(length), y);
                            }
                            #endregion
                            break;
                        // Defaults are a solid 1-wide black outline and no fill;
                        // ColorTranslator.FromHtml accepts "#rrggbb" and named colours.
                        case "rect":
                            var wlineStyle = item["lineStyle"] != null ? item["lineStyle"].ToString() : "solid";
                            var wlineWidth = item["lineWidth"]!=null?item["lineWidth"].ToString():"1";
                            var wlineColor = item["lineColor"] != null ? item["lineColor"].ToString() : "#000000";
                            var wbackgroundColor = item["backgroundColor"] != null ? item["backgroundColor"].ToString() : "transparent";
                            Pen pen = new Pen(ColorTranslator.FromHtml(wlineColor));
                            pen.Width = Convert.ToSingle(wlineWidth.Replace("px", "").Trim());
                            switch (wlineStyle.ToLower().Trim())
                            {
                                case "dotted":
                                    pen.DashStyle = DashStyle.Dot;
                                    break;
                                case "dashed":
                                    pen.DashStyle =DashStyle.Dash;
                                    break;
                                default:
                                case "solid":
                                    pen.DashStyle = DashStyle.Solid;
                                    break;
                            }
                            var rctBack = new RectangleF(x, y, width, height);
                            // The fill uses the exact float rectangle, while the outline below is
                            // drawn on the rectangle rounded to whole units.
                            if (wbackgroundColor.Trim() != "transparent")
                            {
                                g.FillRectangle(new SolidBrush(ColorTranslator.FromHtml(wbackgroundColor)), rctBack);
                            }
                            g.DrawRectangle(pen, Rectangle.Round(rctBack));
                            pen.Dispose();
                            break;
                        // Empty content skips the item; `continue` here goes on to the next item
                        // in the foreach.
                        case "image":
                            if (string.IsNullOrEmpty((string)item["content"]))
                            {
                                continue;
                            }
                            var sx = item["content"].ToString();
                            // The value passes through the SfIcons dictionaries in a fixed order,
                            // and each lookup uses the result of the previous one, so a mapped
                            // value can be mapped again by a later dictionary.
                            if (sx.Equals(@"CODAmount:Visible"))
                            {
                                sx = @SfIcons.CodAmountDict["CodAmount"];
                            }
                            if (SfIcons.AbFlagDict.Keys.Contains(sx))
                            {
                                sx = @SfIcons.AbFlagDict[sx];
                            }
                            if (SfIcons.PrintIconDict.Keys.Contains(sx))
                            {
                                sx = SfIcons.PrintIconDict[sx];
                            }
                            if (SfIcons.XbFlagDict.Keys.Contains(sx))
                            {
                                sx = SfIcons.XbFlagDict[sx];
                            }

                            // Values of 10 characters or fewer that no dictionary replaced are not
                            // drawn; longer ones go to GetImage as a URL or base64 data.
                            if (sx.Length > 10)
                            {
                                g.DrawImage(GetImage(sx), x, y, width, height);
                            }
                            break;
                        // Same pen rules as "rect"; here the background value is compared with
                        // "transparent" without trimming.
                        case "ellipse":
                            var wellipselineStyle = item["lineStyle"] != null ? item["lineStyle"].ToString() : "solid";
                            var wellipselineWidth = item["lineWidth"] != null ? item["lineWidth"].ToString() : "1";
                            var wellipselineColor = item["lineColor"] != null ? item["lineColor"].ToString() : "#000000";
                            var wellipsebackgroundColor = item["backgroundColor"] != null ? item["backgroundColor"].ToString() : "transparent";
                            Pen penellipse = new Pen(ColorTranslator.FromHtml(wellipselineColor));
                            penellipse.Width = Convert.ToSingle(wellipselineWidth.Replace("px", "").Trim());
                            switch (wellipselineStyle.ToLower().Trim())
                            {
                                case "dotted":
                                    penellipse.DashStyle = DashStyle.Dot;
                                    break;
                                case "dashed":
                                    penellipse.DashStyle = DashStyle.Dash;
                                    break;
                                default:
                                case "solid":
                                    penellipse.DashStyle = DashStyle.Solid;
                                    break;
                            }
                            if (wellipsebackgroundColor != "transparent")
                            {
                                g.FillEllipse(new SolidBrush(ColorTranslator.FromHtml(wellipsebackgroundColor)), x, y, width, height);
                            }
                            g.DrawEllipse(penellipse, x, y, width, height);
                            penellipse.Dispose();
                            break;
                        case "stable":
                        case "html":
                            if (string.IsNullOrEmpty((string)item["content"]))
                            {
                                continue;
                            }
                            // In light mode the table is built from the HTML content and given the
                            // page height left below the item: with y_height 1000 and y 300 it
                            // gets 1000 − 300 − 5 = 695.
                            if (isPrintLight == 1)
                            {
                                this.htmlOb = item;
                                this.tab = createTablePlus.CreateTable((string)item["content"]);
                                height = this.y_height - y-5;
                                tablePlus.cellMode = item["whiteSpace"]?.ToString();
                                tablePlus.pintTableData(g, ref tab, x, y, width, height, 0);
                            }
                            else if (isPrintLight == 0)
                            {
                                // The bitmaps are rendered only from the first HTML item this
                                // instance meets in bitmap mode; later pages reuse that list and
                                // pick entry `il`, and an index beyond the list throws and is
                                // logged.
                                if (this.bs == null)
                                {
                                    this.htmlOb = item;
                                    this.bs = this.tableToBitImage.getBitmap((int)width, (int)height, (string)item["content"]);
                                }

                                RectangleF rt2 = new RectangleF(x, y, width, height);
                                g.DrawImage(this.bs[this.il], rt2);
                            }
                            break;
                        case "text":
                        case "paging":
                            if (string.IsNullOrEmpty((string)item["content"]))
                            {
                                continue;
                            }
                            // Every "$printtime" placeholder is replaced with the local time to
                            // the millisecond.
                            if (debug_ct.Contains("$printtime"))
                            {
                                debug_ct = debug_ct.Replace("$printtime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                            }
                            if (debug_ct.Equals("到付"))
                            {
                                debug_ct = "到付";
                            }

                            // These marker values hide the item entirely.
                            if (debug_ct.Equals("payTypeInvisible"))
                            {
                                continue;
                            }
                            if (debug_ct.Contains("parentWaybillCodeInvisible:"))
                            {
                                continue;
                            }
                            // Unlike the other text branches, a missing "fontSize" defaults to 18
                            // here.
                            font_family = item["fontName"] != null ? item["fontName"].ToString() : "黑体";
                            font_size = item["fontSize"] == null ? 18 : (float)item["fontSize"];
                            var color = item["color"] != null ? item["color"].ToString() : "#000000";
                            // A non-blank "foreColor" overrides "color".
                            if (!string.IsNullOrEmpty(item["foreColor"]?.ToString().Trim()))
                            {
                                color = item["foreColor"].ToString().Trim();//修改字体颜色
                            }
                            // Alpha is parsed with Convert.ToInt32 later, so a non-integer or a
                            // value outside 0–255 throws and the item is only logged.
                            var alpha = item["alpha"] != null ? item["alpha"].ToString().Trim() : "255";
                            var fcolor = item["backgroundColor"] != null ? item["backgroundColor"].ToString().Trim() : "#FFFFFF";
                            // Content equal to this one character is drawn as white text on a
                            // black fill.
                            if (debug_ct == "柜")
                            {
                                fcolor = "#000000";
                                color="#FFFFFF";
                            }
                            var itemAlignItem = item["alignItem"] == null ? "center" : item["alignItem"].ToString();
                            var itemJustifyContent = item["justifyContent"] == null ? "center" : item["justifyContent"].ToString();
                            var itemTextAlign=item["textAlign"]?.ToString();
                            // "textAlign" is consulted only when "justifyContent" is missing or
                            // empty: "end" maps to flex-end, "center" to center, anything else to
                            // flex-start. If "justifyContent" is an empty string and "textAlign"
                            // is absent, no branch below matches and the horizontal alignment
                            // keeps StringFormat's default, Near.
                            if (string.IsNullOrEmpty(item["justifyContent"]?.ToString()) && !string.IsNullOrEmpty(itemTextAlign))
                            {
                                switch (itemTextAlign)
                                {
                                    case "end":
                                        itemJustifyContent = "flex-end";
                                        break;
                                    case "center":
                                        itemJustifyContent = "center";
                                        break;
                                    default:
                                        itemJustifyContent = "flex-start";
                                        break;
                                }
                            }
                            FontStyle style = FontStyle.Regular;

                            var fontWeight = item["fontWeight"] != null ? item["fontWeight"].ToString() : "normal";
                            // Only "bold" changes the style; numeric weights such as "700" and
                            // "lighter" draw regular.
                            switch (fontWeight)
                            {
                                case "bold":
                                    style = FontStyle.Bold; //粗体
                                    break;
                                case "lighter"://特细字体的显示方式
                                case "normal": //正常字体
                                default:
                                    style = FontStyle.Regular;
                                    break;
                            }
                            var fontStyle = item["fontStyle"] != null ? item["fontStyle"].ToString().Trim() : "normal";
                            switch (fontStyle)
                            {
                                case "italic": //ltalic 斜体
                                case "oblique": //倾斜字体
                                    style = style | FontStyle.Italic;
                                    break;
                                case "normal":
                                default:
                                    
                                    break;
                            }

                            // "overline" is accepted but adds no style, since FontStyle has no
                            // overline.
                            var textDecoration = item["textDecoration"] != null ? item["textDecoration"].ToString().Trim() : "none";
                            switch (textDecoration)
                            {
                                case "overline":
                                    break;
                                case "line-through":
                                    style = style | FontStyle.Strikeout;
                                    break;
                                case "underline":
                                    style = style | FontStyle.Underline;
                                    break;
                                case "none":
                                default:
                                    break;
                            }
                            // The size is reduced by 1.15 before drawing, so 12 becomes 10.85; a
                            // font size of 1.15 or less throws and the item is logged.
                            Font f = new Font(font_family, font_size-1.15f, style);
                            StringFormat format = new StringFormat();

                            switch (itemAlignItem)
                            {
                                case "flex-start":
                                    format.LineAlignment = StringAlignment.Near;
                                    break;
                                case "flex-end":
                                    format.LineAlignment = StringAlignment.Far;
                                    break;
                                case "center":
                                default:
                                    format.LineAlignment = StringAlignment.Center;
                                    break;
                            }
                            // NoClip lets text that overflows the rectangle still be drawn.
                            format.FormatFlags = StringFormatFlags.NoClip;

                            if ("flex-start" == itemJustifyContent)
                            {
                                format.Alignment = StringAlignment.Near;
                            }
                            else if ("center" == itemJustifyContent)
                            {
                                format.Alignment = StringAlignment.Center;
                            }
                            else if ("flex-end" == itemJustifyContent)
                            {
                                format.Alignment = StringAlignment.Far;
                            }
                            // FromArgb(int, Color) keeps the colour's RGB and replaces its alpha
                            // with the parsed value.
                            Brush brush = new SolidBrush(Color.FromArgb(Convert.ToInt32(alpha), ColorTranslator.FromHtml(color)));

                            var writingMode = item["writingMode"] != null ? item["writingMode"].ToString() : "lr";
                            var white_space_mode = item["whiteSpace"]!=null?item["whiteSpace"].ToString():"normal";
                            // "tb" makes the text run vertically, with lines advancing right to
                            // left.
                            if (writingMode == "tb")
                            {
                                format.FormatFlags = format.FormatFlags | StringFormatFlags.DirectionVertical | StringFormatFlags.DirectionRightToLeft;
                            }

                            var calHeigth = height;
                            var calWidth=width;
                            // "pre-line" keeps the item's rectangle; "nowrap" and "pre-wrap"
                            // resize it to fit the text (for vertical text the width, otherwise
                            // the height, wrapping at `width`); every other value, including a
                            // missing one, shrinks the font until the text fits the item's
                            // rectangle.
                            switch (white_space_mode)
                            {
                                case "pre-line":
                                    break;
                                case "nowrap":
                                case "pre-wrap":
                                    switch (writingMode)
                                    {
                                        case "tb":
                                            {
                                                SizeF layoutRect = new SizeF(float.MaxValue, height);
                                                var s1= g.MeasureString(debug_ct, f, layoutRect, format, out charactersFitted, out linesFilled);
                                                calWidth=s1.Width;
                                            }
                                            break;
                                        case "rl":
                                        default:
                                            var s2 = g.MeasureString(debug_ct, f, (int)width, format);
                                            calHeigth = s2.Height;
                                            break;
                                    }
                                    break;
                                case "compress-wrap":
                                default:
                                    switch (writingMode)
                                    {
                                        case "tb":
                                            AutoSmallForVerticalText(ref f, debug_ct, width,height, g, style, format);
                                            break;
                                        default:
                                        case "rl":
                                            AutoSmallForMulti(ref f, debug_ct, width, height, g, style, format);
                                            break;
                                    }
                                  
                                    break;
                            }
                            RectangleF rct = new RectangleF(x, y, calWidth, calHeigth);
                            var rotate = item["rotate"]!=null?item["rotate"].ToString():"0";
                            // Graphics.Transform returns a copy, so the rotated matrix must be
                            // assigned back before drawing.
                            Matrix transform = g.Transform;
                            if (!string.IsNullOrEmpty(rotate) && rotate != "0")
                            {
                                var _r = Convert.ToSingle(rotate);
                                // Rotates by the given degrees about the centre of the item's
                                // declared width and height, not of the resized rectangle; the
                                // earlier page scaling stays in the matrix because it was copied
                                // from g.Transform.
                                transform.RotateAt(_r, new PointF(x + width / 2, y + height / 2));
                                g.Transform = transform;
                                // The fill is drawn only when the background is not "#FFFFFF" in
                                // any case, so the default background draws no box.
                                if (fcolor.ToUpper()!="#FFFFFF")
                                {
                                    g.FillRectangle(new SolidBrush(ColorTranslator.FromHtml(fcolor)), rct);

                                }
                                
                                g.DrawString(debug_ct, f, brush, rct, format);
                                // Rotating back by the same angle about the same point restores
                                // the transform for the items that follow.
                                transform.RotateAt(-_r, new PointF(x + width / 2, y + height / 2));
                                g.Transform = transform;
                            }
                            else
                            {
                                if (fcolor.ToUpper() != "#FFFFFF")
                                {
                                    
                                    g.FillRectangle(new SolidBrush(ColorTranslator.FromHtml(fcolor)), rct);

                                }

                                g.DrawString(debug_ct, f, brush, rct, format);
                            }
                            format.Dispose();
                            break;
                        case "qrcode":

                            if (!string.IsNullOrEmpty((string)item["content"]))
                            {
                                // The code image is created from the content and stretched into
                                // the item's width and height.
                                Bitmap zxingEncodeBitmap = BarCodeUtile.Create_ImgCode((string)item["content"], 10);
                                g.DrawImage(zxingEncodeBitmap, x, y, width, height);
                            }
                            break;
                        case "barcode":
                            if (!string.IsNullOrEmpty((string)item["content"]))
                            {
                                // Defaults: CODE128 format, bar width "1" with any "dm" suffix
                                // removed, aspect ratio "2.00", no text, label at BottomCenter.
                                var barcodeFormat = item["format"] == null ? "CODE128" : item["format"].ToString();

                                var barWidth = item["barWidth"] == null ? "1" : item["barWidth"].ToString();
                                barWidth = barWidth.Replace("dm", "");
                                var aspectRatio = item["aspectRatio"] == null ? "2.00" : item["aspectRatio"].ToString();
                                var is_text = item["isText"] == null ? "false" : item["isText"].ToString();
                                var label_location = item["labelLocation"] == null ? "BottomCenter" : item["labelLocation"].ToString();

                                // The cached picture ratio defaults to "1" and is used as the bar
                                // width only when isView is nonzero.
                                var zp_ratio= CachUtile.GetValue("picRatio");
                                if (string.IsNullOrEmpty(zp_ratio))
                                {
                                    zp_ratio = "1";
                                }

                                var barcodeRotate = item["rotate"] != null ? item["rotate"].ToString() : string.Empty;
                                if (isView != 0)
                                {
                                    barWidth = zp_ratio;
                                }

                                // The barcode is generated at the item's size truncated to
                                // integers and rotated afterwards, so a 90° or 270° rotation is
                                // then stretched back into the original width × height box.
                                Bitmap zxingEncodeBitmap = BarCodeUtile.GetBarcodeForLib((string)item["content"],RotateFlipType.RotateNoneFlipNone,(int)width, (int)height, barcodeFormat, barWidth, aspectRatio, is_text, label_location);
                                //修改条形码左右顺序的bug 由逆时针修改为顺时针 2019-11-28
                                if (this.BarCodeRotateDict.ContainsKey(barcodeRotate))
                                {
                                    zxingEncodeBitmap.RotateFlip(this.BarCodeRotateDict[barcodeRotate]);
                                }
                                g.DrawImage(zxingEncodeBitmap, x, y, width, height);
                            }
                            break;
                        case "logo":
                            if (!string.IsNullOrEmpty((string)item["content"]))
                            {
                                var position = item["position"]?.ToString();
                                // Top and bottom logos are checked separately, each against its
                                // own cached printer flag.
                                if (position == "top" && logoTop == 1)
                                {
                                    g.DrawImage(GetImage((string)item["content"]), x, y, width, height);
                                }
                                if (position == "bottom" && logoBottom == 1)
                                {
                                    g.DrawImage(GetImage((string)item["content"]), x, y, width, height);
                                }
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    // The log entry holds the whole item JSON, so the failing item can be found in
                    // the log.
                    logger.Error(item.ToString() + "\n打印异常！详情：\n" + e.ToString());
                }

            }

        }
        /// <summary>
        /// Computes fontSize × 25.4 / 28.3 rounded to two decimals: 10 gives 254 / 28.3 ≈ 8.975,
        /// returned as 8.98.
        /// </summary>
        private float FontSizePrintInchToPoint(float  fontSize)
        {
            float pointLength = 0;
            pointLength = (fontSize * 25.4f) / 28.3f;
            return (float)Math.Round(pointLength, 2);
        }

        /// <summary>
        /// Chooses in DrawVerticalArrangementFont whether columns are laid out from the left edge
        /// or from the right edge.
        /// </summary>
        private enum WritingMode
        {
            VerticalRL,//vertical-rl    上至下，自右而左
            VerticalLR //vertical-lr  上至下，自左而右
        }


        /// <summary>
        /// For URLs, the cache entry "img_" + file name is tried first, then a file under
        /// Resources\logo in the current directory, then a download that is cached as base64 and
        /// saved to that folder. Other values are treated as base64, with or without a data-URI
        /// prefix. Any failure is logged and rethrown with `throw;`, which keeps the original stack
        /// trace.
        /// </summary>
        private Image GetImage(string value)
        {
            try
            {
                Image img = null;
                byte[] imgBytes;
                if (value.ToLower().StartsWith("http"))
                {
                    // The file name is the text after the last '/' with characters not allowed in
                    // Windows file names removed, so a URL ending in /img/logo.png?v=2 gives
                    // "logo.pngv=2".
                    int iIndex = value.LastIndexOf('/');
                    string ifile = value.Substring(iIndex + 1);

                    ifile = ifile.Replace("\\", "").Replace("?", "").Replace("*", "")
                        .Replace(":", "").Replace("\"", "").Replace("<", "").Replace(">", "").Replace("|", "");
                    // This path uses Environment.CurrentDirectory, so the logo folder depends on
                    // the working directory, unlike the log configuration path above.
                    string localPath = Environment.CurrentDirectory + @"\Resources\logo\";
                    string imgCache = CachUtile.GetValue("img_" + ifile);
                    if (!string.IsNullOrEmpty(imgCache))
                    {
                        img = ImageChangeUtile.Base64StringToImage(imgCache);
                        return img;
                    }
                    if (File.Exists(localPath + ifile))
                    {
                        img = System.Drawing.Image.FromFile(localPath + ifile);
                        imgCache = ImageChangeUtile.ImgToBase64String((Bitmap)img);
                        CachUtile.Add("img_" + ifile, imgCache);
                        return img;
                    }

                    //http接口的处理方式
                    imgBytes = HttpClient.HttpDownloadFile(value);
                    // The downloaded bytes are cached as base64 under the same key checked above,
                    // so later calls for the same file name skip the download.
                    CachUtile.Add("img_" + ifile, Convert.ToBase64String(imgBytes));
                    
                    // GDI+ reads the image from its stream while it is in use, so the stream stays open.
                    System.IO.Stream stream = new System.IO.MemoryStream(imgBytes);
                    img = System.Drawing.Image.FromStream(stream);
                    if (!Directory.Exists(localPath))
                    {
                        Directory.CreateDirectory(localPath);
                    }
                    img.Save(localPath + ifile);
                }
                else
                {

                    if (value.Contains("data:image"))
                    {
                        // Only the listed image prefixes are removed; any other data-URI type
                        // keeps its prefix and Convert.FromBase64String then throws.
                        value = value.Replace("data:image/png;base64,", "").Replace("data:image/jgp;base64,", "").Replace("data:image/jpg;base64,", "")
                            .Replace("data:image/jpeg;base64,", "");
                    }

                    //http接口返回base64的处理方式
                    imgBytes = Convert.FromBase64String (value);

                    //http接口返回base64版本的打印
                    img = System.Drawing.Image.FromStream(new System.IO.MemoryStream(imgBytes));


                }

                return img;
            }
            catch (Exception e)
            {
                logger.Error($"[获取图片出错][{DateTime.Now}]图片链接地址{value}{Environment.NewLine}[{e}]");
                throw;
            }
        }

        /// <summary>
        /// Draws the text one character at a time down a column and starts a new column once the
        /// rendered height has reached `height`; columns are max_width apart, going right from
        /// `left` for VerticalLR and left from `left + width` for VerticalRL. Empty text makes
        /// Max() throw on the empty list, and the passed StringFormat is disposed at the end.
        /// </summary>
        private void DrawVerticalArrangementFont(string value, Graphics g, Font font,
            StringFormat stringFormat, Brush brush, float width, float height,
            float left, float top, WritingMode writingMode) //垂直绘制一段文字
        {
            float renderHeigth = 0;
            int colIndex = 0;
            int row = 0;
            char[] content = value.ToCharArray();
            List<float> contentWidth = new List<float>();
            for (int i = 0; i < content.Length; i++)
            {
                SizeF drawStringSize = g.MeasureString(content[i].ToString(), font);
                contentWidth.Add(drawStringSize.Width);
            }
            var max_width = contentWidth.ToArray().Max();

            for (int i = 0; i < content.Length; i++)
            {
                // The check comes before drawing, so a column can overshoot: with height 50 and
                // characters 20 high, three characters go in the first column (rendered height 20,
                // 40, then 60) and the fourth starts column 1.
                if (renderHeigth >= height)
                {
                    colIndex = 0;
                    row++;
                }

                SizeF drawStringSize = g.MeasureString(content[i].ToString(), font);


                switch (writingMode)
                {
                    case WritingMode.VerticalLR:

                        g.DrawString(content[i].ToString(),
                                     font,
                                     brush,
                                     new PointF(left + row * max_width,
                                        top + drawStringSize.Height * colIndex),
                                     stringFormat
                                     );
                        break;
                    case WritingMode.VerticalRL:

                        g.DrawString(content[i].ToString(),
                                            font,
                                            brush,
                                              new PointF(left + width - (row + 1) * max_width,
                                            top + drawStringSize.Height * colIndex),
                                            stringFormat
                                );
                        break;

                }

                // The loop runs only for non-empty text, so the height is taken from the Ceiling
                // branch: the rounded-up character height times the characters drawn in the
                // current column.
                renderHeigth = String.IsNullOrEmpty(value + "") == true ? height : Convert.ToSingle(Math.Ceiling(drawStringSize.Height) * (colIndex + 1));//向上取整数
                colIndex++;//列增加  逐列绘制
            }
            stringFormat.Dispose();//释放资源
        }

        /// <summary>
        /// Same wrapped-height shrinking in 0.5 steps as the six-argument AutoSmallForMulti, but it
        /// returns once the next size would be 0 or less instead of creating a font of that size.
        /// </summary>
        private void AutoScaleForMulti(ref Font font, string content, float rectWidth, float rectHeight, Graphics graphics, FontStyle fontStyle)
        {
            SizeF layoutRect = new SizeF(rectWidth, float.MaxValue);
            float fontSize = font.Size;
            int charactersFitted;
            int linesFilled;
            graphics.MeasureString(content, font, layoutRect, StringFormat.GenericTypographic, out charactersFitted, out linesFilled);
            var f2 = font.GetHeight(graphics);
            float totalHeight = linesFilled * f2;
            while (totalHeight > rectHeight)
            {
                font.Dispose();
                fontSize -= .5f; //每次缩小0.5
                if (fontSize <= 0)
                {
                    return;
                }
                font = new Font("黑体", fontSize, fontStyle);
                graphics.MeasureString(content, font, layoutRect, StringFormat.GenericTypographic, out charactersFitted, out linesFilled);
                f2 = font.GetHeight(graphics);
                totalHeight = linesFilled * f2;
            }
        }

        /// <summary>
        /// Returns 0 for any count.
        /// </summary>
        public virtual int getFlag(int count)
        {
            return 0;
        }
    }

}
