/*
 * Prints documents described as JSON onto a PrintDocument and records each job in a local SQLite
 * table. MultiPrintService reads a JSON array of pages and sizes the paper from the first page. It
 * draws each page with ProcessReport and moves a print_job row from insert to status 1, 2 or 3,
 * with an optional HTTP callback after each status update. MultiPrintServiceNew overrides the page
 * handler of BasePrintService and carries state across PrintPage calls through the inherited page
 * counters and the pending table lists. A page with nothing pending is rendered whole, and the
 * tables it leaves unfinished are continued on the following calls until the lists empty.
 */
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing.Printing;
using System.IO;
using System.Reflection;
using System.Threading;

using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using static TELVOVIO.OpenCloudPrint.PrintClient.Common.PrintItemDictMap;


namespace TELVOVIO.OpenCloudPrint.PrintClient.Print
{
    /// <summary>
    /// 会话打印业务处理
    /// </summary>
    class MultiPrintServiceNew : BasePrintService
    {
        // Log 日志记录
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\log4net.config")), AppDescriptor.AppName);
        /// <summary>
        /// Log
        /// </summary>
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Runs once per page. The first call renders the full document, and later calls draw only
        /// header, footer, table continuations and fixed items. Whether another page follows is
        /// decided at the end from il, pageSize, pageFilter and the pending lists.
        /// </summary>
        public override void docToPrint_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {

            // il is shown plus one so the log reads as a one-based page number.
            logger.Info(string.Format("Document page [{0}] render...", il + 1));

            // Assumed true here and cleared only by the checks at the end or by the error path.
            e.HasMorePages = true;
            try
            {
                // With both pending lists empty, this call is the first page. Only this branch
                // advances il, so continuation pages do not count toward pageSize.
                if (listTablePlus.Count < 1 && listJtable.Count < 1)
                {
                    printTaskPageSize = 1;
                    printTaskCurrentPage = 1;
                    this.excutePrintData(e.Graphics, 1);
                    il++;
                }
                else
                {
                    // Counts the pages of the current task. The first page set it to 1, so the
                    // first continuation page becomes 2.
                    printTaskCurrentPage++;
                    // The header is drawn only if it exists, has a positive height and has
                    // children.
                    if (PageHeader != null && documentHeaderHeight > 0 && PageHeader.children.Count > 0)
                    {

                        foreach (JObject elemObj in PageHeader.children)
                        {
                            string json_type = elemObj["type"].ToString();
                            // The lowercased type is the dictionary key. Here there is no
                            // ContainsKey check, so an unknown type throws and reaches the outer
                            // catch, which ends the job.
                            GraphicsElementLocator.ExecuteRenderGraphicsElement(ElementDrawerDict[json_type.ToLower()], e.Graphics, elemObj, new Elements.Bases.PageEntity()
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
                                logoGray=logoGray,
                                CurrentTaskPageCount = printTaskPageSize,
                                CurrentTaskPageScript = printTaskCurrentPage
                            });
                        }
                    }
                    // Same conditions and drawing as the header, using the footer's height and
                    // children.
                    if (PageFooter != null && documentFooterHeight > 0 && PageFooter.children.Count > 0)
                    {
                        foreach (JObject elemObj in PageFooter.children)
                        {

                            string json_type = elemObj["type"].ToString();
                            GraphicsElementLocator.ExecuteRenderGraphicsElement(ElementDrawerDict[json_type.ToLower()], e.Graphics, elemObj, new Elements.Bases.PageEntity()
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
                                logoGray=logoGray,

                                CurrentTaskPageCount = printTaskPageSize,
                                CurrentTaskPageScript = printTaskCurrentPage
                            });
                        }
                    }
                    #region TablePlus

                    // Each entry is a table that did not fit on an earlier page.
                    if (listTablePlus.Count > 0)
                    {

                        for (int k = 0; k < listTablePlus.Count; k++)
                        {
                            try
                            {
                                var tablePlusPro = listTablePlus[k];
                                var tablePlus = tablePlusPro.Table;
                                List<Processd.Entity.Tr> theads = null;
                                if (tablePlus.Thead != null)
                                {
                                    theads = tablePlus.Thead.Rows;
                                }
                                // The cell mode is taken from each table in turn before it is
                                // drawn.
                                printTablePlus.cellMode = tablePlusPro.CellMode;
                                #region 兼容错误table top
                                // On continuation pages every table restarts at the fixed top 20,
                                // whatever its position on the first page.
                                tablePlusPro.Top = 20;
                                #endregion
                                float currentHeight = 0;
                                // If pages are split and items sit below the table, the table may
                                // only grow down to the topmost of those items. For example, items
                                // at tops 700 and 760 give 700 − 20 = 680.
                                if (pageFilter != "1" && tablePlusPro.ItemBelowTable.Count > 0)
                                {
                                    var tableBottomItem = tablePlusPro.ItemBelowTable.OrderBy(x => Convert.ToSingle(x["top"])).FirstOrDefault();
                                    float tableBottomItemTop = (float)tableBottomItem["top"];
                                    currentHeight = tableBottomItemTop - tablePlusPro.Top;
                                }
                                else
                                {

                                    // Otherwise the table may fill the page minus its top and a
                                    // 5-unit margin. For example, y_height 1169.3 gives 1169.3 −
                                    // 20 − 5 = 1144.3.
                                    currentHeight = y_height - tablePlusPro.Top - 5;
                                }

                                SettingUtil.DebugLogRecord("【" + key + "】render table-next-page type=\"" + tablePlus.Type + "\"");
                                // Draws the rows that fit and updates tablePlus through ref.
                                // IsNext stays true while rows remain for a later page.
                                printTablePlus.pintTableData(e.Graphics, ref tablePlus, tablePlusPro.Left, tablePlusPro.Top, tablePlusPro.Width, currentHeight, 0);
                                // table优化 新验证调整
                                if (tablePlus.IsNext && tablePlusPro.ShowHeader == "1" && theads != null && theads.Count > 0)
                                {
                                    //新页绘制表头
                                    tablePlus.Thead.Rows = theads;
                                }
                                // When pageFilter is "0", the table is cut off at this page and
                                // never continued.
                                if (pageFilter == "0")
                                {
                                    tablePlus.IsNext = false;//不分页表格自动截断，不继续打印
                                }
                                // Stores the table object back, since the ref call may have
                                // replaced it.
                                listTablePlus[k].Table = tablePlus;
                                // Items below a table are drawn only on the page where the table
                                // ends.
                                if (tablePlus.IsNext == false && tablePlusPro.ItemBelowTable.Count > 0)
                                {
                                    // Iterates over a copy, because the loop removes items from
                                    // ItemBelowTable as it goes.
                                    var ItemBelowTableList = tablePlusPro.ItemBelowTable.ToList();
                                    foreach (JObject elemOut in ItemBelowTableList)
                                    {
                                        #region 打印通过MRB传入的元素数据
                                        try
                                        {
                                            string json_type = elemOut["type"].ToString();
                                            // Items with an empty or unknown type are dropped
                                            // without drawing.
                                            if (string.IsNullOrEmpty(json_type) || !ElementDrawerDict.ContainsKey(json_type.ToLower()))
                                            {
                                                tablePlusPro.ItemBelowTable.Remove(elemOut);
                                                continue;
                                            }
                                            SettingUtil.DebugLogRecord("【" + key + "】render table-related item type=\"" + json_type + "\" ");
                                            GraphicsElementLocator.ExecuteRenderGraphicsElement(ElementDrawerDict[json_type.ToLower()], e.Graphics, elemOut, new Elements.Bases.PageEntity()
                                            {
                                                Key = key,

                                                IsPrintLight = 1,
                                                CurrentPage = il,
                                                PageCount = pageSize,
                                                PageWidth = y_width,
                                                PageHeight = y_height,
                                                OffsetX = x_offset,
                                                OffsetY = y_offset,
                                                WaterOpacity = WaterOpacity
                                            });
                                        }
                                        catch (Exception ex)
                                        {
                                            logger.Error(string.Format("Document page[{0}] table related item render error:{1} {2}{3}{4}", printTaskCurrentPage, ex.GetType(), ex.Message, Environment.NewLine, elemOut));
                                        }
                                        // Removed whether drawing succeeded or failed, so each
                                        // item is attempted once only.
                                        tablePlusPro.ItemBelowTable.Remove(elemOut);
                                        #endregion
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The table's Html is logged to identify which table failed.
                                logger.Error(string.Format("Document page[{0}] table print error:{1} {2} {3}{4}", printTaskCurrentPage, ex.GetType(), ex.Message, Environment.NewLine, listTablePlus[k].Table.Html));
                                // A table that fails to draw is given up, so the pages end.
                                listTablePlus[k].Table.IsNext = false;
                                listTablePlus[k].ItemBelowTable.Clear();
                            }
                        }
                        // A table leaves the list once it has no rows left and no items below it
                        // still to draw.
                        listTablePlus.RemoveAll(t => t.Table.IsNext == false && (t.ItemBelowTable == null || t.ItemBelowTable.Count == 0));
                    }
                    #endregion
                    #region 打印结尾跟随元素
                    // Fixed items are drawn on every continuation page, after the tables. Unknown
                    // types are skipped without removal.
                    foreach (JObject elemFix in FixRenderItemList)
                    {
                        try
                        {
                            string json_type = elemFix["type"].ToString();
                            if (ElementDrawerDict.ContainsKey(json_type.ToLower()))
                            {
                                SettingUtil.DebugLogRecord("【" + key + "】fix item type=\"" + json_type + "\" ");
                                GraphicsElementLocator.ExecuteRenderGraphicsElement(ElementDrawerDict[json_type.ToLower()], e.Graphics, elemFix, new Elements.Bases.PageEntity()
                                {
                                    Key = key,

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
                                    logoGray=logoGray,
                                    CurrentTaskPageCount = printTaskPageSize,
                                    CurrentTaskPageScript = printTaskCurrentPage
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(string.Format("Document page[{0}] fix item print error:{1} {2} {3}{4}", printTaskCurrentPage, ex.GetType(), ex.Message, Environment.NewLine, elemFix));
                        }
                    }
                    #endregion

                    #region Jtable

                    // Jtable entries continue in the same way, but their drawer returns the
                    // remaining part instead of using a flag.
                    if (listJtable.Count > 0)
                    {
                        for (int k = 0; k < listJtable.Count; k++)
                        {
                            // A null entry ends the loop for this page. Entries after it are not
                            // drawn until the nulls are removed.
                            if (listJtable[k] == null)
                            {
                                break;
                            }
                            if (PageHeader != null)
                            {
                                // A continuation Jtable starts just below the header, or at 20
                                // with no header.
                                listJtable[k]["top"] = PageHeader.height;

                            }
                            else
                            {
                                listJtable[k]["top"] = 20;
                            }
                            float jtableHeight = Convert.ToSingle(listJtable[k]["height"]);

                            float currentHeight = 0;
                            if (PageFooter != null)
                            {
                                // The space runs from the table top down to the footer's top.
                                // Without a footer, 20 units are left at the bottom of the page.
                                currentHeight = Convert.ToSingle(PageFooter.top) - Convert.ToSingle(listJtable[k]["top"]);
                            }
                            else
                            {

                                currentHeight = y_height - Convert.ToSingle(listJtable[k]["top"]) - 20;
                            }
                            // Height is only ever raised. Available 900 over a stored 600 gives
                            // 900, while available 500 leaves 600.
                            if (currentHeight > jtableHeight)
                            {
                                listJtable[k]["height"] = currentHeight;

                            }

                            var result = GraphicsElementLocator.ExecuteRenderGraphicsElement(ElementDrawerDict["jtable"], e.Graphics, listJtable[k], new Elements.Bases.PageEntity()
                            {
                                Key = key,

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
                                logoGray=logoGray,

                                CurrentTaskPageCount = printTaskPageSize,
                                CurrentTaskPageScript = printTaskCurrentPage
                            });
                            // A returned object is the part still to print, and null means the
                            // table is finished.
                            if (result != null)
                            {
                                listJtable[k] = result;
                            }
                            else
                            {
                                listJtable[k] = null;
                            }
                        }
                        // Finished tables are dropped only after the loop, so indexes stay valid
                        // inside it.
                        listJtable.RemoveAll(x => x == null);
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                logger.Error(key + "==Render error==\n" + ex.Message);
                // Stops the job before the exception is rethrown, so no further page is requested.
                e.HasMorePages = false;
                throw (new Print.exception.PrintException("JDE2000000", ex));
            }
            //还有TablePlus或Jtable需要渲染完,前面有可能数据没打印完的情况
            if (il >= pageSize)
            {
                // When pages are split and tables still have rows, printing continues past
                // pageSize.
                if (pageFilter == "1" && (listTablePlus.Count > 0 || listJtable.Count > 0))
                {

                }
                else
                {
                    e.HasMorePages = false;
                }
            }
            else
            {
                // With pageFilter "0", pending tables are discarded. The next call then finds both
                // lists empty and takes the full-render branch for the next page.
                if (pageFilter == "0")
                {
                    listTablePlus.RemoveAll(x => true);
                    listJtable.RemoveAll(x => true);
                }
            }
        }


    }



    /// <summary>
    /// Prints every element of a JSON page array, one per PrintPage call, and tracks the job's
    /// status in SQLite.
    /// </summary>
    class MultiPrintService
    {
        /// <summary>
        /// Page objects from StartPrint, rendered in order by index il − 1.
        /// </summary>
        private JArray arrays;
        /// <summary>
        /// Paper width and height converted from centimetres to hundredths of an inch, taken from
        /// the first page only.
        /// </summary>
        private float y_width;
        private float y_height;
        private PrintDocument docToPrint = new PrintDocument();
        /// <summary>
        /// One-based number of the next page to draw.
        /// </summary>
        private int il = 1;
        /// <summary>
        /// Number of pages, equal to the array length.
        /// </summary>
        private int pageSize = 1;
        /// <summary>
        /// Timestamp key of the job row. It contains only digits, and UpdateDB compares it
        /// unquoted.
        /// </summary>
        private string jobId = "";
        private string printer = "";
        private string key = "";
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\log4net.config"), AppDescriptor.AppName);
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Handlers run in the order added. SetPrintUnit therefore runs before the page is drawn,
        /// on every page.
        /// </summary>
        public MultiPrintService()
        {
            docToPrint.BeginPrint += new PrintEventHandler(printDocument1_beginPrint);
            docToPrint.PrintPage += UnitTransform.SetPrintUnit;
            docToPrint.PrintPage += new PrintPageEventHandler(docToPrint_PrintPage);
            docToPrint.EndPrint += new PrintEventHandler(printDocument1_endPrint);

        }

        /// <summary>
        /// 按参数开始打印
        /// </summary>
        /// <param name="key">打印任务标识</param>
        /// <param name="printData">打印数据</param>
        public void StartPrint(string key,string printData)
        {
            this.key = key;
            // Second resolution, so two jobs started in the same second share one id.
            jobId = DateTime.Now.ToString("yyyyMMddHHmmss") ?? "";
            arrays = (JArray)JsonConvert.DeserializeObject(printData);
            // An empty array has no element 0, so the next line throws before printing begins.
            pageSize = arrays.Count;
            JObject page_obj = (JObject)arrays[0];
            string sur_width = page_obj["width"].ToString().Replace("cm", "");
            string sur_height = page_obj["height"].ToString().Replace("cm", "");
            // Centimetres divided by 2.54 give inches, and multiplying by 100 gives hundredths.
            // For example, 21 cm gives 826.8.
            y_width = (float)(float.Parse(sur_width) / 2.54 * 100);
            y_height = (float)(float.Parse(sur_height) / 2.54 * 100);
            // StandardPrintController prints without showing a status dialog.
            StandardPrintController controller = new StandardPrintController();
            docToPrint.PrintController = controller;
            // A cached printer name overrides the default printer. Otherwise the default's name is
            // recorded for the job row.
            string cachePrintName = CachUtile.GetValue(CommonFileds.PRINT_NAME);
            if (!string.IsNullOrEmpty(cachePrintName))
            {
                printer = cachePrintName;
                docToPrint.PrinterSettings.PrinterName = cachePrintName;
            }
            else
            {
                printer = docToPrint.PrinterSettings.PrinterName;
            }
            // Raises BeginPrint, then PrintPage until HasMorePages is false, then EndPrint.
            docToPrint.Print();
        }

        private void docToPrint_PrintPage(object sender, PrintPageEventArgs e)
        {
            // On the first page, status 1 is written on a separate thread that is not waited for.
            if (il == 1)
            {
                Thread t = new Thread(new ParameterizedThreadStart(UpdateDB));
                t.SetApartmentState(ApartmentState.STA);
                t.Start("1");
            }
            e.HasMorePages = true;
            try
            {
                ProcessReport process = new ProcessReport();
                // Each call renders one array element with the size of the first page.
                process.excutePrintData(e.Graphics, (JObject)arrays[il - 1], y_width, y_height);
            }
            catch (Exception ex)
            {
                // Marks the job failed. The remaining pages are still attempted.
                UpdateDB("3");
                logger.Error(ex.Message);
            }
            il++;
            // For example, with 3 pages, il reaches 4 after the third call and printing stops.
            if (il > pageSize) e.HasMorePages = false;
        }

        /// <summary>
        /// 开始打印
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void printDocument1_beginPrint(Object sender, PrintEventArgs e)
        {
            #region 插入打印任务
            ThreadStart run = new ThreadStart(SaveDB);
            Thread workThread = new Thread(run);
            // The insert is waited for, so the status updates of the pages find the row.
            workThread.Start();
            workThread.Join();
            #endregion
        }

        /// <summary>
        /// 保存数据到数据库
        /// </summary>
        private void SaveDB()
        {
            SqLiteHelper helper = new SqLiteHelper(CommonFileds.DB_PATH);
            // Text values have their quotes doubled, and num receives the page count.
            string sql = "insert into print_job (job_id,print_name,num,note) VALUES('" + EscapeSql(jobId) + "','" + EscapeSql(printer) + "','" + pageSize + "','" + EscapeSql(key) + "')";
            helper.ExecuteQuery(sql);
        }

        /// <summary>
        /// SQL字符串转义
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSql(string value)
        {
            // Single quotes are doubled for SQL literals. For example, O'Neil becomes O''Neil, and
            // null becomes an empty string.
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// 结束打印
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void printDocument1_endPrint(Object sender, PrintEventArgs e)
        {
            // Status 2 is written in the background, so EndPrint returns at once.
            Thread t = new Thread(new ParameterizedThreadStart(UpdateDB));
            t.Start("2");
        }

        /// <summary>
        /// 更新数据库
        /// </summary>
        /// <param name="status"></param>
        private void UpdateDB(object status)
        {
            SqLiteHelper helper = new SqLiteHelper(CommonFileds.DB_PATH);
            // Only rows at status 0 or 1 change. A job already marked 3 by a page error keeps that
            // status when EndPrint writes 2. A late status-1 write also cannot undo 2 or 3.
            string sql = "update print_job set status = " + status + " where job_id = " + jobId + " and status in(0,1)";
            helper.ExecuteQuery(sql);
            string url = CachUtile.GetValue(CommonFileds.CALL_BACK_URL);
            string cookies = CachUtile.GetValue(CommonFileds.COOKIES);
            // The callback is sent only when both a URL and cookies are cached. It carries the job
            // key and two empty strings.
            if (!string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(cookies))
            {
                HttpClient.pushData(url, key, cookies, "", "");
                logger.Info(key + "Update print job status");
            }
        }
    }
}
