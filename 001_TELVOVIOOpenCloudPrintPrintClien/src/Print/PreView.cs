/*
 * Renders a print job given as JSON into a preview image and returns it as a Base64 JPEG string.
 * getPreViewImage sets up a BasePrintService from the request and from per-printer cached settings
 * (offsets, logo bounds, watermark opacity), then has it draw the first page. If the request's
 * pageFilter is "1" and that draw leaves sub-tables (listTablePlus) or jtables pending, it draws
 * further pages until both lists are empty. Each extra page gets the page header and footer, the
 * deferred items and the next slice of every pending table. The pages are then stacked vertically
 * with separator lines into one tall bitmap before encoding; the service instance carries all
 * state between the first page and the extra pages.
 */
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;

using System.Drawing;
using System.Linq;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print
{
    class PreView
    {
        /// <summary>
        /// Builds the logger from the log4net config in the application's Config folder; in this
        /// class it only records failures when drawing deferred items.
        /// </summary>
        private static ILogFactory log4NetFactory = new Log4NetFactory(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), AppDescriptor.AppName);
        private static ILog logger = log4NetFactory.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shared by the first-page draw and every extra page: its pending lists, page counters,
        /// offsets and header/footer are read and changed all through getPreViewImage.
        /// </summary>
        private BasePrintService basePrintService = new BasePrintService();
        /// <summary>
        /// The stacked image holds every page at once, so memory grows with page count.
        /// </summary>
        public string getPreViewImage(string key, JObject ob, float width, float height)
        {

            // Pixel multiplier for the bitmaps; element drawers keep working in unscaled page
            // units because ScaleTransform maps them up.
            int scale = 1;
            // An empty or missing picRatio keeps scale 1, while a non-numeric value makes
            // Convert.ToInt32 throw.
            string scaleStr = TELVOVIO.OpenCloudPrint.Common.Utiles.CachUtile.GetValue("picRatio");
            if (!string.IsNullOrEmpty(scaleStr))
            {
                scale = Convert.ToInt32(scaleStr);
            }
  
            // width and height are cast to int before the multiply, so fractions drop first: width
            // 100.7 at scale 2 gives 200 pixels, not 201.
            Bitmap bitmap = new Bitmap((int)width * scale, (int)height * scale);

            Graphics graphics = Graphics.FromImage(bitmap);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // After this transform a drawer placing something at page coordinate 50 lands on pixel
            // 100 when scale is 2.
            graphics.ScaleTransform(scale, scale);
            graphics.Clear(Color.White);

            // The printer name is the prefix of every per-printer cache key read below, so a
            // missing or empty name reads the default printer's settings.
            String printerName = ob["printerName"]?.ToString();
            if (string.IsNullOrEmpty(printerName))
            {
                printerName = PrintNames.DefaultPrinter;
            }
            // A missing or empty request offset counts as 0; otherwise it is converted with an
            // empty unit string, unlike the cached calibration added next, which is converted as
            // millimetres.
            float offsetTop = string.IsNullOrEmpty(ob["offsetTop"]?.ToString())?0: UnitTransform.StrDataTransToInch((ob["offsetTop"]?.ToString()),"");
            float offsetLeft = string.IsNullOrEmpty(ob["offsetLeft"]?.ToString())?0:UnitTransform.StrDataTransToInch(ob["offsetLeft"]?.ToString(), "");
            // Adds the printer's cached integer calibration to the request value. For example, a
            // request offsetTop of 0 plus a cached -3 gives a negative total, so the y_offset
            // branch below runs.
            offsetTop = offsetTop + UnitTransform.StrDataTransToInch((TELVOVIO.OpenCloudPrint.Common.Utilities.MemoryCacheUtil<Int32>.Get((printerName + "-OffsetTop")) + ""), "mm");
            offsetLeft = offsetLeft + UnitTransform.StrDataTransToInch((TELVOVIO.OpenCloudPrint.Common.Utilities.MemoryCacheUtil<Int32>.Get((printerName + "-OffsetLeft")) + ""), "mm");
            // Only a negative total is handed to the service; a zero or positive sum leaves
            // x_offset (and likewise y_offset) at whatever the service already holds.
            if (offsetLeft < 0) {
                basePrintService.x_offset = UnitTransform.TransInchToDOCPrintInch(offsetLeft);
            }
            if (offsetTop < 0) {
                basePrintService.y_offset = UnitTransform.TransInchToDOCPrintInch(offsetTop);
            }

            // Logo bounds and watermark opacity are per-printer integers read from the memory
            // cache under printerName plus a fixed suffix.
            basePrintService.logoTop = TELVOVIO.OpenCloudPrint.Common.Utilities.MemoryCacheUtil<Int32>.Get(printerName + "-LogoTop");
            basePrintService.logoBottom = TELVOVIO.OpenCloudPrint.Common.Utilities.MemoryCacheUtil<Int32>.Get(printerName + "-LogoBottom");
            String pageFilter = ob["pageFilter"]?.ToString();
            // A null pageFilter becomes "0" on the service, but the local variable stays null, so
            // the multi-page branch below, which tests the local value for "1", is skipped.
            basePrintService.pageFilter = (pageFilter) == null ? "0" : pageFilter;
            // Page height in unscaled units; the extra pages later use it as the table height
            // limit and to place jtables.
            basePrintService.y_height = height;
            basePrintService.WaterOpacity = TELVOVIO.OpenCloudPrint.Common.Utilities.MemoryCacheUtil<Int32>.Get(printerName + "-WaterOpacity");
            // Any opacity below 1 is replaced with 100, so drawers never get a zero or negative
            // watermark opacity.
            if (basePrintService.WaterOpacity < 1)
            {
                basePrintService.WaterOpacity = 100;
            }
            basePrintService.key = key;
            // Draws the first page onto bitmap. The extra-page loop below works only from the
            // lists and header/footer left on the service after this call.
            basePrintService.PrintData(ob, graphics, 1, 1);
            // Only the Graphics is released here; bitmap is still needed either for direct
            // encoding or as the first stacked page.
            graphics.Dispose();
            //分流 子表模式再次绘制，直到全部打印完成
            List<Bitmap> dlImgList = new List<Bitmap>();
            // Extra pages are drawn only when the request itself asked for page splitting and the
            // first draw left a sub-table or jtable unfinished.
            if (pageFilter == "1" &&
                (basePrintService.listTablePlus.Count > 0 ||
                (basePrintService.listJtable.Count > 0)))
            {
                // With the service filter set to "0", each extra page limits a sub-table's height
                // to the first item below it whenever such items remain (see the height branch
                // below).
                basePrintService.pageFilter = "0";
                // 子绘制重复当前运单-子表-（是否分流然后绘制下面无法打印的节点元素）
                dlImgList.Add(bitmap);
                // The entry test above already proved something is pending, so the do-while always
                // draws at least one extra page and stops once both lists are empty.
                do
                {
                    // This counter is passed to every drawer on the page as CurrentTaskPageScript.
                    ++basePrintService.printTaskCurrentPage;
                    // Each extra page uses the same pixel size, quality settings and scale as the
                    // first page, so the pages stack evenly later.
                    Bitmap dlImg = new Bitmap((int)width * scale, (int)height * scale);
                    Graphics dlGraclient = Graphics.FromImage(dlImg);
                    dlGraclient.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    dlGraclient.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    dlGraclient.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    dlGraclient.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    dlGraclient.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    dlGraclient.ScaleTransform(scale, scale);
                    // 白色画布
                    dlGraclient.Clear(Color.White);
                    // The header is drawn only when it exists, has a positive height and has
                    // children. An element type not found in ElementDrawerDict throws here,
                    // because the indexer is used without a ContainsKey check and this method
                    // catches nothing.
                    if ((basePrintService.PageHeader != null) && basePrintService.documentHeaderHeight > 0.0f && (basePrintService.PageHeader.children.Count) > 0)
                    {
                        foreach (JObject x in basePrintService.PageHeader.children)
                        {
                            string type = (x["type"]).ToString();
                            GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[type.ToLower()], dlGraclient, x,
                                                                                    new PageEntity
                                                                                    {
                                                                                        Key = key ?? "",
                                                                                        IsPrintLight = 1,
                                                                                        CurrentPage = basePrintService.il,
                                                                                        PageCount = basePrintService.pageSize,
                                                                                        PageWidth = basePrintService.y_width,
                                                                                        PageHeight = basePrintService.y_height,
                                                                                        OffsetX = basePrintService.x_offset,
                                                                                        OffsetY = basePrintService.y_offset,
                                                                                        WaterOpacity = basePrintService.WaterOpacity,
                                                                                        logoTop=basePrintService.logoTop,
                                                                                        logoBottom=basePrintService.logoBottom,
                                                                                        CurrentTaskPageCount= basePrintService.printTaskPageSize,
                                                                                        CurrentTaskPageScript= basePrintService.printTaskCurrentPage
                                                                                    });
                        }
                    }
                    // The footer follows the same rules as the header: it must exist, have a
                    // positive height and have children, and an unknown element type throws.
                    if ((basePrintService.PageFooter != null) && basePrintService.documentFooterHeight > 0.0f && (basePrintService.PageFooter.children.Count) > 0)
                    {
                        foreach (JObject x in basePrintService.PageFooter.children)
                        {
                            string type = (x["type"]).ToString();
                            GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[type.ToLower()], dlGraclient, x,
                                                                                    new PageEntity
                                                                                    {
                                                                                        Key = key ?? "",
                                                                                        IsPrintLight = 1,
                                                                                        CurrentPage = basePrintService.il,
                                                                                        PageCount = basePrintService.pageSize,
                                                                                        PageWidth = basePrintService.y_width,
                                                                                        PageHeight = basePrintService.y_height,
                                                                                        OffsetX = basePrintService.x_offset,
                                                                                        OffsetY = basePrintService.y_offset,
                                                                                        WaterOpacity = basePrintService.WaterOpacity,
                                                                                        logoTop=basePrintService.logoTop,
                                                                                        logoBottom=basePrintService.logoBottom,
                                                                                        CurrentTaskPageCount= basePrintService.printTaskPageSize,
                                                                                        CurrentTaskPageScript= basePrintService.printTaskCurrentPage
                                                                                    });
                        }
                    }
                    // 上次因为分页无法打印下来的节点元素
                    foreach (JObject jItem in basePrintService.FixRenderItemList)
                    {
                        // Each deferred item is drawn in its own try, so a failure is logged with
                        // the page number and the item's JSON and the remaining items still draw;
                        // types with no drawer are skipped without a log.
                        try
                        {
                            var type = (jItem["type"]).ToString();
                            if (PrintItemDictMap.ElementDrawerDict.ContainsKey(type.ToLower()))
                            {
                                SettingUtil.DebugLogRecord($"【{key}】fix item type=\"{type}\" ");
                                GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[type.ToLower()], dlGraclient, jItem,
                                                                                  new PageEntity
                                                                                  {
                                                                                      Key = key,
                                                                                      IsPrintLight = 1,
                                                                                      CurrentPage = basePrintService.il,
                                                                                      PageCount = basePrintService.pageSize,
                                                                                      PageWidth = basePrintService.y_width,
                                                                                      PageHeight = basePrintService.y_height,
                                                                                      OffsetX = basePrintService.x_offset,
                                                                                      OffsetY = basePrintService.y_offset,
                                                                                      WaterOpacity = basePrintService.WaterOpacity,
                                                                                      logoTop=basePrintService.logoTop,
                                                                                      logoBottom=basePrintService.logoBottom,
                                                                                      CurrentTaskPageCount= basePrintService.printTaskPageSize,
                                                                                      CurrentTaskPageScript= basePrintService.printTaskCurrentPage
                                                                                  });
                            }

                        }
                        catch (Exception ex)
                        {
                            logger.Error($"Document page[{basePrintService.printTaskCurrentPage}] fix item print error:{ex.GetType()} {ex.Message} {Environment.NewLine}{jItem}");
                        }
                    }
                    // 子表绘制-无法分流下来的节点元素
                    for (int i = 0; i < basePrintService.listTablePlus.Count; i++)
                    {
                        // tRows keeps the header rows as they were before this page's draw, so
                        // they can be put back if the table continues.
                        var tablePlusProModule = basePrintService.listTablePlus[i];
                        var tablePlusModule = tablePlusProModule.Table;
                        var tRows = tablePlusModule.Thead == null ? null : tablePlusModule.Thead.Rows;
                        basePrintService.printTablePlus.cellMode = tablePlusProModule.CellMode;
                        // On every extra page a sub-table starts 5 units from the top, whatever
                        // its original position.
                        tablePlusProModule.Top = 5.0f;
                        // 子表数据绘制
                        var tableHeight = basePrintService.y_height;
                        //判断子表下面是否还有不分流属性的东西
                        if (basePrintService.pageFilter != "1" &&
                            tablePlusProModule.ItemBelowTable.Count > 0)
                        {

                            // The item below the table with the smallest top sets the table's
                            // bottom limit. For example, Top 5 with items at 120 and 90 gives
                            // tableHeight 90 - 5 = 85.
                            var firstItemBelowTable = tablePlusProModule.ItemBelowTable.OrderBy(x => Convert.ToSingle(x["top"])).FirstOrDefault();
                            var tPlusTop = (float)firstItemBelowTable["top"];
                            tableHeight = tPlusTop - tablePlusProModule.Top;
                        }
                        else
                        {
                            // With nothing below the table, it may use the whole page height minus
                            // its top: a height of 400 gives 395.
                            tableHeight = tableHeight - tablePlusProModule.Top;
                        }
                        //tabplus绘制
                        basePrintService.printTablePlus.pintTableData(dlGraclient,
                                                                      ref tablePlusModule,
                                                                      tablePlusProModule.Left,
                                                                      tablePlusProModule.Top,
                                                                      tablePlusProModule.Width,
                                                                      tableHeight,
                                                                      0f
                                                                      );

                        if (tablePlusModule.IsNext)
                        {
                            // When the table continues and ShowHeader is "1", the header rows
                            // captured before drawing are set back on the table, so the next page
                            // starts with them.
                            if (tablePlusProModule.ShowHeader == "1" && tRows != null && tRows.Count > 0)
                            {
                                tablePlusModule.Thead.Rows = tRows;
                            }
                        }
                        // 如果是一页，分页标志直接改为否
                        if (pageFilter == "0")
                        {
                            tablePlusModule.IsNext = false;
                        }
                        // Writes the possibly replaced table object back into the list, so the
                        // next page continues from where this one stopped.
                        basePrintService.listTablePlus[i].Table = tablePlusModule;
                        //第二阶段绘制子表之后绘制节点
                        if (!tablePlusModule.IsNext && tablePlusProModule.ItemBelowTable.Count > 0)
                        {
                            var itemBelowLists = tablePlusProModule.ItemBelowTable.ToList();
                            foreach (JObject tItem in itemBelowLists)
                            {
                                var type = (tItem["type"]).ToString();
                                // An item without a drawer is dropped, so the table can leave
                                // the list.
                                if (string.IsNullOrEmpty(type) || !PrintItemDictMap.ElementDrawerDict.ContainsKey(type.ToLower()))
                                {
                                    tablePlusProModule.ItemBelowTable.Remove(tItem);
                                    continue;
                                }
                                GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[type.ToLower()], dlGraclient, tItem,
                                                                                  new PageEntity
                                                                                  {
                                                                                      Key = key,
                                                                                      IsPrintLight = 1,
                                                                                      CurrentPage = basePrintService.il,
                                                                                      PageCount = basePrintService.pageSize,
                                                                                      PageWidth = basePrintService.y_width,
                                                                                      PageHeight = basePrintService.y_height,
                                                                                      OffsetX = basePrintService.x_offset,
                                                                                      OffsetY = basePrintService.y_offset,
                                                                                      WaterOpacity = basePrintService.WaterOpacity
                                                                                  });
                                // A drawn item is removed so it is not drawn again on a later
                                // page.
                                tablePlusProModule.ItemBelowTable.Remove(tItem);
                            }
                        }
                    }
                    //子表绘制完成应该清除已经绘制的module
                    basePrintService.listTablePlus.RemoveAll(t => !t.Table.IsNext && (t.ItemBelowTable == null || t.ItemBelowTable.Count == 0));
                    //循环制作jtable图片绘制
                    if (basePrintService.listJtable.Count > 0)
                    {
                        for (int i = 0; i < basePrintService.listJtable.Count; i++)
                        {
                            var jJtable = basePrintService.listJtable[i];
                            if (jJtable == null) {break;}
                            // Each jtable is placed just under the page header, or at 20 when
                            // there is no header.
                            if (basePrintService.PageHeader != null)
                            {
                                basePrintService.listJtable[i]["top"] = basePrintService.PageHeader.height;
                            }
                            else
                            {
                                basePrintService.listJtable[i]["top"] = 20;
                            }
                            if (basePrintService.PageFooter != null)
                            {
                                // With a footer, the jtable fills the space down to the footer's
                                // top: a header height of 30 and a footer top of 280 give a height
                                // of 250.
                                basePrintService.listJtable[i]["height"] = Convert.ToSingle(basePrintService.PageFooter.top) - Convert.ToSingle(basePrintService.listJtable[i]["top"]);
                            }
                            else
                            {
                                // 使用 height属性重置值，去掉超出底部距离
                                if (basePrintService.y_height > 20)
                                {
                                    // Without a footer, the height becomes page height minus 20
                                    // only when the page is taller than 20; otherwise the old
                                    // height stays.
                                    basePrintService.listJtable[i]["height"] = basePrintService.y_height-20;
                                }
                            }
                            // The jtable drawer's result decides what happens next: a non-null
                            // JObject replaces the entry and is drawn on the next page, while null
                            // marks the jtable as finished.
                            JObject _newJtable = GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict["jtable"], dlGraclient, basePrintService.listJtable[i],
                                                                  new PageEntity
                                                                  {
                                                                      Key = key,
                                                                      IsPrintLight = 1,
                                                                      CurrentPage = basePrintService.il,
                                                                      PageCount = basePrintService.pageSize,
                                                                      PageWidth = basePrintService.y_width,
                                                                      PageHeight = basePrintService.y_height,
                                                                      OffsetX = basePrintService.x_offset,
                                                                      OffsetY = basePrintService.y_offset,
                                                                      WaterOpacity = basePrintService.WaterOpacity,
                                                                      logoTop=basePrintService.logoTop,
                                                                      logoBottom=basePrintService.logoBottom,
                                                                      CurrentTaskPageCount= basePrintService.printTaskPageSize,
                                                                      CurrentTaskPageScript=basePrintService.printTaskCurrentPage
                                                                  });
                            if (_newJtable != null)
                            {
                                basePrintService.listJtable[i] = _newJtable;
                            }
                            else
                            {
                                basePrintService.listJtable[i] = null;
                            }
                        }
                        //清除已执行绘制的集合
                        basePrintService.listJtable.RemoveAll(x => x == null);
                    }
                    //添加画板或者开始绘制其他元素
                    dlImgList.Add(dlImg);
                    // The page bitmap stays in dlImgList for stacking; only its Graphics is
                    // released.
                    dlGraclient.Dispose();
                }
                while (basePrintService.listTablePlus.Count > 0 || basePrintService.listJtable.Count > 0);
            }
   
            string s;
            // A single-page preview is encoded straight from the first bitmap without stacking.
            if (dlImgList.Count == 0) {
                s = ImageChangeUtile.ImgToBase64String(bitmap, System.Drawing.Imaging.ImageFormat.Jpeg);
            } else
            {
                // The stacked height is the page count times the unscaled page height, then
                // scaled: 3 pages of height 400 at scale 2 give 2400 pixels.
                var dlysHeight = (dlImgList.Count * (int)height);

                Bitmap dlBitmap = new Bitmap((int)width*scale, dlysHeight * scale);

                // No ScaleTransform is set on this Graphics, so positions below are in bitmap
                // pixels.
                Graphics dlGraphics = Graphics.FromImage(dlBitmap);
                dlGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                dlGraphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                dlGraphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                dlGraphics.Clear(Color.White);
                Pen linePen = new Pen(Color.Black, 1);
                linePen.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
                int m = 0;
                // The separator length comes from converting width with TransInchToDOCPrintInch
                // and truncating to int.
                int _width = (int)(UnitTransform.TransInchToDOCPrintInch(width));
                foreach (var dlImg in dlImgList)
                {
                    // Pages are placed top to bottom at pixel offset m: with 800-pixel pages, the
                    // second starts at 805 and the third at 1610.
                    dlGraphics.DrawImage(dlImg, new Point(0, m));

                    // 绘制分隔线
                    dlGraphics.DrawLine(linePen, 0, m + dlImg.Height + 2, _width, m + dlImg.Height + 2);
                    dlGraphics.DrawLine(linePen, 0, m + dlImg.Height + 4, _width, m + dlImg.Height + 4);

                    m += (dlImg.Height +5);
                }
                dlGraphics.Dispose();
                linePen.Dispose();
                s = ImageChangeUtile.ImgToBase64String(dlBitmap, System.Drawing.Imaging.ImageFormat.Jpeg);
                dlBitmap.Dispose();
            }
            // The first bitmap and every extra page are released only after encoding, because
            // bitmap is also the first entry in dlImgList when there are extra pages.
            bitmap.Dispose();
            dlImgList.ForEach(dlImg => dlImg.Dispose());
            return s;

        }


      
    }
}
