/*
 * Renders a document summary into page images and returns them as one bitmap, a Base64 string or a
 * saved file. A constructor fixes the scale ratio, image format and summary, and the OffsetTop and
 * OffsetLeft setters add the printer's cached offsets. RenderImage points the shared renderer rbps
 * at each document index in turn and calls renderDocument. renderDocument draws the first page and
 * then keeps adding pages while paged tables still have content, stacking the pages into one tall
 * bitmap. RenderImage also records the widest image and a running height in fields that
 * GetRenderImage reads to size the final canvas. The path, Base64 and preview methods each start
 * from GetRenderImage, which runs RenderImage itself.
 */
using TELVOVIO.OpenCloudPrint.Common.Utilities;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.Model;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.exception;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd.Entity;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.impl
{
    /// <summary>
    /// One instance carries state across calls: rbps is created once and reused for every document
    /// and call, and the size totals are fields rather than locals.
    /// </summary>
    public class RenderImageServiceImp
    {
        /// <summary>
        /// 生成的图片路径：全路径（包含文件名和扩展名）
        /// </summary>
        public string imagePath { get; set; }

        /// <summary>
        /// 文档摘要生成后图片距离顶部位置（设置值加上打印机缓存的偏移量）
        /// </summary>
        public string OffsetTop
        {
            // A null or empty value counts as 0; any other value is parsed with an empty unit into
            // inches. The offset cached under the printer name plus "-OffsetTop" is then added,
            // read as millimetres. With no getter, only renderDocument reads the result.
            set
            {
                _offsetTop = string.IsNullOrEmpty(value) ? 0f : UnitTransform.StrDataTransToInch(value, "");
                _offsetTop += UnitTransform.StrDataTransToInch(MemoryCacheUtil<Int32>.Get(printName + "-OffsetTop").ToString(), "mm");
            }
        }

        /// <summary>
        /// 文档摘要生成后图片距离左边边界（设置值加上打印机缓存的偏移量）
        /// </summary>
        public string OffsetLeft
        {
            // Works like OffsetTop but uses the "-OffsetLeft" cache entry. Only a negative total
            // is later passed to the renderer, in renderDocument.
            set
            {
                _offsetLeft = string.IsNullOrEmpty(value) ? 0f : UnitTransform.StrDataTransToInch(value, "");
                _offsetLeft += UnitTransform.StrDataTransToInch(MemoryCacheUtil<Int32>.Get(printName + "-OffsetLeft").ToString(), "mm");
            }
        }

        /// <summary>
        /// 图片类型
        /// </summary>
        public string ImageType
        {
            get
            {
                return _imgType.ToString();
            }
        }

        /// <summary>
        /// 图片类型：bmp,gif,jpg,png
        /// </summary>
        private ImageFormat _imgType = ImageFormat.Png;

        /// <summary>
        /// Scale from page units to pixels. The second constructor accepts only 1 to 5, so any
        /// other value leaves it at 1. renderDocument multiplies the page size by it and
        /// GetRenderImage divides by it.
        /// </summary>
        private int _imageRatio = 1;
        /// <summary>
        /// 文档摘要实体
        /// </summary>
        private DocumentSummaryEntiy imgDocumentSummary;

        /// <summary>
        /// 文档摘要生成后图片宽度：页面最大图片宽度
        /// </summary>
        private int imgWidth = 0;
        /// <summary>
        /// 文档摘要生成后图片高度：多页文档则为各图片高度之和
        /// </summary>
        private int imgHeight = 0;

        /// <summary>
        /// 多张图片合并后的图片宽度
        /// </summary>
        private float multiImagesWidth = 0;
        /// <summary>
        /// 多张图片合并后的图片高度
        /// </summary>
        private float multiImagesHeight = 0;

        /// <summary>
        /// 文档摘要生成后图片距离顶部位置
        /// </summary>
        private float _offsetTop = 0;
        /// <summary>
        /// 文档摘要生成后图片距离左边边界
        /// </summary>
        private float _offsetLeft = 0;

        /// <summary>
        /// RenderBasePrintServiceImp执行打印使用
        /// </summary>
        private RenderBasePrintServiceImp rbps = new RenderBasePrintServiceImp();
        /// <summary>
        /// Never reassigned in this class, so every per-printer cache key (offsets, logo margins,
        /// watermark opacity) is built from the default printer name.
        /// </summary>
        private string printName = PrintNames.DefaultPrinter;
        /// <summary>
        /// Handed to the renderer and to the element drawers as the page key; it is an empty string
        /// unless a caller sets it.
        /// </summary>
        public string _requestID { get; set; } = "";

        /// <summary>
        /// Built once for the type from the log4net config under the application base directory;
        /// the logger is named after this class, found through reflection.
        /// </summary>
        private static readonly ILogFactory log4NetFactory = new Log4NetFactory(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\log4net.config"), AppDescriptor.AppName);
        private static readonly ILog logger = log4NetFactory.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Keeps the defaults of ratio 1 and PNG and stores the summary.
        /// </summary>
        public RenderImageServiceImp(DocumentSummaryEntiy dse)
        {
            imgDocumentSummary = dse;
        }

        public RenderImageServiceImp(int ration, string type, DocumentSummaryEntiy dse)
        {
            // A ratio outside 1..5, such as 0 or 6, keeps the default of 1 instead of failing.
            if (ration > 0 && ration < 6)
            {
                _imageRatio = ration;
            }
            if (!string.IsNullOrEmpty(type))
            {
                // Matching ignores case and surrounding spaces, so " JPG " selects JPEG; an
                // unknown name falls back to PNG, as does a null or empty one.
                switch (type.ToLower().Trim())
                {
                    case "bmp": _imgType = ImageFormat.Bmp; break;
                    case "gif": _imgType = ImageFormat.Gif; break;
                    case "jpg":
                    case "jpeg": _imgType = ImageFormat.Jpeg; break;
                    default: _imgType = ImageFormat.Png; break;
                }
            }
            else
            {
                _imgType = ImageFormat.Png;
            }
            imgDocumentSummary = dse;
            // The renderer draws from this list, and RenderImage later sets rbps.il to each index
            // of the same list.
            rbps._documents = dse.printDocuments;
        }

        /// <summary>
        /// 文档摘要生成图片，可以包含多页(页设置生成高度)
        /// </summary>
        /// <returns></returns>
        public List<Bitmap> RenderImage()
        {
            // Holds one bitmap per document that rendered. A null summary gives an empty list, and
            // a document whose render returned null is left out, so the list can be shorter than
            // the document count.
            List<Bitmap> listResult = new List<Bitmap>();
            if (imgDocumentSummary != null)
            {
                //生成的图片高度与宽度（高度可以是文件本身高度，也可以期望高度，scaleHeightToPageHeight=true且expectedPageHeight</>0）
                for (int i = 0; i < imgDocumentSummary.printDocuments.Count; i++)
                {
                    // The index goes to the same renderer object each time, so the renderer is
                    // reused for every document rather than created again.
                    rbps.il = i;
                    Bitmap imgNew = renderDocument();
                    if (imgNew != null)
                    {
                        listResult.Add(imgNew);
                        // Keeps the widest image in raw pixels. GetRenderImage converts it later,
                        // while the height below is converted as it is summed.
                        multiImagesWidth = imgNew.Width > multiImagesWidth ? imgNew.Width : multiImagesWidth;
                        // Adds each page's height to the running total for the combined picture,
                        // in the units that GetRenderImage converts back: with a ratio of 2 a
                        // height of 2300 gives 2300/100/2 = 11.5, plus a 0.05 gap.
                        multiImagesHeight = multiImagesHeight + (imgNew.Height / 100f / _imageRatio) + 0.05f;
                    }
                }
            }
            return listResult;
        }

        /// <summary>
        /// 获取渲染图片后的明细信息，可以包含多页
        /// </summary>
        /// <returns></returns>
        private Bitmap renderDocument()
        {
            Bitmap renderBitMap;
            try
            {
                // The pixel size is the page size times the ratio: a 210 by 297 page at ratio 2
                // gives a 420 by 594 bitmap. The later ScaleTransform lets drawers keep working in
                // page units.
                int radix = _imageRatio;
                List<Bitmap> listResult = new List<Bitmap>();
                imgHeight = Convert.ToInt32(imgDocumentSummary.pageHeight * radix);
                imgWidth = Convert.ToInt32(imgDocumentSummary.pageWidth * radix);

                Bitmap bitmap = new Bitmap(imgWidth, imgHeight);
                Graphics graphics = Graphics.FromImage(bitmap);
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                // Coordinates from drawers are multiplied by the ratio, so a point at page
                // position 100 lands on pixel 200 at ratio 2.
                graphics.ScaleTransform(radix, radix);
                // A new Bitmap starts out transparent, so it is painted white before anything is
                // drawn.
                graphics.Clear(Color.White);

                // Only negative offsets are converted with TransInchToDOCPrintInch and passed on.
                // A zero or positive offset leaves rbps.x_offset and rbps.y_offset as they were.
                if (_offsetLeft < 0)
                {
                    rbps.x_offset = UnitTransform.TransInchToDOCPrintInch(_offsetLeft);
                }

                if (_offsetTop < 0)
                {
                    rbps.y_offset = UnitTransform.TransInchToDOCPrintInch(_offsetTop);
                }

                //渲染头尾页
                rbps.logoTop = MemoryCacheUtil<Int32>.Get(printName + "-LogoTop");
                // Logo margins and watermark opacity come from the printer's cache entries, read
                // in the same way as the offsets.
                rbps.logoBottom = MemoryCacheUtil<Int32>.Get(printName + "-LogoBottom");
                rbps.WaterOpacity = MemoryCacheUtil<Int32>.Get(printName + "-WaterOpacity");
                // An opacity below 1, such as 0, is replaced by 100.
                if(rbps.WaterOpacity < 1)
                {
                    rbps.WaterOpacity = 100;
                }
                rbps.printer = printName;
                rbps.requestId = _requestID;
                rbps.documentHeight = imgDocumentSummary.pageHeight;
                rbps.documentWidth = imgDocumentSummary.pageWidth;
                // The summary's filter is kept in a local, so the original value still decides
                // whether continuation pages are drawn after rbps.pageFilter is switched to "0".
                var pageFilter = imgDocumentSummary.pageFilter;
                // Draws the first page. Once this call returns, rbps.listTablePlus and
                // rbps.listJtable decide whether more pages follow.
                rbps.excutePrintData(graphics, 1);
                graphics.Dispose();
                listResult.Add(bitmap);

                //初始第一页
                if (pageFilter == "1" && (rbps.listTablePlus.Count > 0 || rbps.listJtable.Count > 0)) {
                    // While rbps.pageFilter is "0", each table's height below is limited by the
                    // first element placed under it whenever such elements exist.
                    rbps.pageFilter = "0";
                    //重复头尾页添加，添加固定元素，重置分页剩余表格数据
                    do
                    {
                        //渲染头尾页
                        rbps.printTaskCurrentPage++;
                        // The task page counter goes up before anything is drawn, so the header,
                        // footer and fixed items on this page see the new number. Each
                        // continuation page gets a fresh bitmap with the same size, scale and
                        // white background as the first.
                        Bitmap bitmap1 = new Bitmap(imgWidth, imgHeight);
                        Graphics graphics1 = Graphics.FromImage(bitmap1);
                        graphics1.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        graphics1.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        graphics1.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        graphics1.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                        graphics1.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;                    
                        graphics1.ScaleTransform(radix, radix);
                        graphics1.Clear(Color.White);
                        // Header children are drawn only when a header exists, its height is above
                        // zero and it has children. Each child's type, lowercased, selects its
                        // drawer from ElementDrawerDict.
                        if (rbps.PageHeader != null && rbps.documentHeaderHeight > 0 && rbps.PageHeader.children.Count > 0)
                        {
                            foreach (JObject headChild in rbps.PageHeader.children)
                            {
                                var type = headChild["type"].ToString();
                                GraphicsElementLocator.ExecuteRenderGraphicsElement(
                                    PrintItemDictMap.ElementDrawerDict[type.ToLower()],
                                    graphics1,
                                    headChild,
                                    new PageEntity
                                    {
                                        Key = _requestID ?? "",
                                        IsPrintLight = 1,
                                        CurrentPage = rbps.il,
                                        PageCount = rbps.pageSize,
                                        PageWidth = rbps.documentWidth,
                                        PageHeight = rbps.documentHeight,
                                        OffsetX = rbps.x_offset,
                                        OffsetY = rbps.y_offset,
                                        WaterOpacity = rbps.WaterOpacity,
                                        logoTop = rbps.logoTop,
                                        logoBottom = rbps.logoBottom,
                                        CurrentTaskPageCount = rbps.printTaskPageSize,
                                        CurrentTaskPageScript = rbps.printTaskCurrentPage
                                    }
                                );
                            }
                        }
                        //执行底尾页渲染
                        if (rbps.PageFooter != null && rbps.documentFooterHeight > 0 && rbps.PageFooter.children.Count > 0)
                        {
                            // Footer children follow the same rules as the header's: a footer, a
                            // height above zero and at least one child are all needed.
                            foreach (JObject footChild in rbps.PageFooter.children)
                            {
                                var type = footChild["type"].ToString();
                                GraphicsElementLocator.ExecuteRenderGraphicsElement(
                                    PrintItemDictMap.ElementDrawerDict[type.ToLower()],
                                    graphics1,
                                    footChild,
                                    new PageEntity
                                    {
                                        Key = _requestID ?? "",
                                        IsPrintLight = 1,
                                        CurrentPage = rbps.il,
                                        PageCount = rbps.pageSize,
                                        PageWidth = rbps.documentWidth,
                                        PageHeight = rbps.documentHeight,
                                        OffsetX = rbps.x_offset,
                                        OffsetY = rbps.y_offset,
                                        WaterOpacity = rbps.WaterOpacity,
                                        logoTop = rbps.logoTop,
                                        logoBottom = rbps.logoBottom,
                                        CurrentTaskPageCount = rbps.printTaskPageSize,
                                        CurrentTaskPageScript = rbps.printTaskCurrentPage
                                    }
                                );
                            }
                        }
                        //打印表格
                        for (int j = 0; j < rbps.listTablePlus.Count; j++)
                        {
                            var tab = rbps.listTablePlus[j];
                            var table = tab.Table;
                            List<Tr> ths = null;
                            if (table.Thead != null)
                            {
                                ths = table.Thead.Rows;
                            }
                            rbps.printTablePlus.cellMode = tab.CellMode;
                            // On continuation pages each table starts 5 units from the top,
                            // whatever its first-page position was; its left edge and width are
                            // kept.
                            tab.Top = 5;

                            var tabHeight = rbps.documentHeight;
                            // The table may fill down to the highest element placed under it,
                            // otherwise to the page bottom. With a page height of 297 and a top of
                            // 5 it gets 292; with an element at top 200 it gets 195. Within this
                            // loop rbps.pageFilter is "0", so the first branch runs whenever
                            // elements below exist.
                            if(rbps.pageFilter!="1" && tab.ItemBelowTable.Count>0)
                            {
                                // Elements are sorted by their "top" value converted to a float,
                                // and the smallest is taken, so the nearest element under the
                                // table sets the limit.
                                var belowItem = tab.ItemBelowTable.OrderBy(x => Convert.ToSingle(x["top"])).FirstOrDefault();
                                var posTopHeight = (float)belowItem["top"];
                                tabHeight = posTopHeight  - tab.Top;
                            }
                            else
                            {
                                tabHeight = tabHeight - tab.Top;
                            }
                            // Draws as many rows as fit in the given height and updates the table
                            // through ref. Afterwards table.IsNext is read as the sign that rows
                            // remain for another page.
                            rbps.printTablePlus.pintTableData(graphics1, ref table, tab.Left, tab.Top, tab.Width, tabHeight, 0);
                            // When rows remain and the table repeats its header, the header rows
                            // saved before drawing are put back, so the next page draws them
                            // again.
                            if (table.IsNext && tab.ShowHeader == "1" && ths != null && ths.Count > 0)
                            {
                                table.Thead.Rows = ths;
                            }
                            if (pageFilter == "0")
                            {
                                table.IsNext = false;
                            }
                            // Writes the updated table back to the list, so the next pass starts
                            // from the state pintTableData left.
                            rbps.listTablePlus[j].Table = table;

                            //渲染表格底下元素
                            if(!table.IsNext && tab.ItemBelowTable.Count>0)
                            {
                                // Elements below a table are drawn only on the page where the
                                // table ends. The loop walks a copy because each element is
                                // removed from the original list as it is handled.
                                var delTableBelow = tab.ItemBelowTable.ToList();
                                foreach (JObject child in delTableBelow)
                                {
                                    var type = child["type"].ToString();
                                    // Unknown or empty element types are dropped, so the table
                                    // can leave the list.
                                    if(string.IsNullOrEmpty(type) || !PrintItemDictMap.ElementDrawerDict.ContainsKey(type.ToLower()))
                                    {
                                        tab.ItemBelowTable.Remove(child);
                                        continue;
                                    }
                                    GraphicsElementLocator.ExecuteRenderGraphicsElement(
                                        PrintItemDictMap.ElementDrawerDict[type.ToLower()],
                                        graphics1,
                                        child,
                                        new PageEntity
                                        {
                                            Key = _requestID,
                                            IsPrintLight = 1,
                                            CurrentPage = rbps.il,
                                            PageCount = rbps.pageSize,
                                            PageWidth = rbps.documentWidth,
                                            PageHeight = rbps.documentHeight,
                                            OffsetX = _offsetLeft,
                                            OffsetY = _offsetTop
                                            ,WaterOpacity = rbps.WaterOpacity
                                        }
                                    );
                                    tab.ItemBelowTable.Remove(child);
                                }
                            }
                        }
                        // A table leaves the list only when its rows are done and no elements
                        // remain below it. The do-while ends once both this list and listJtable
                        // are empty.
                        rbps.listTablePlus.RemoveAll(t => t.Table.IsNext == false && (t.ItemBelowTable == null || t.ItemBelowTable.Count==0));

                        //固定元素打印
                        foreach (JObject child in rbps.FixRenderItemList)
                        {
                            // Fixed items are drawn again on every continuation page. An unknown
                            // type is skipped, and a failing item is logged with the page number
                            // and its JSON without stopping the page.
                            try
                            {
                                var type = child["type"].ToString();
                                if (!PrintItemDictMap.ElementDrawerDict.ContainsKey(type.ToLower()))
                                {
                                    continue;
                                }
                                GraphicsElementLocator.ExecuteRenderGraphicsElement(
                                    PrintItemDictMap.ElementDrawerDict[type.ToLower()],
                                    graphics1,
                                    child,
                                    new PageEntity
                                    {
                                        Key = rbps.requestId ?? "",
                                        IsPrintLight = 1,
                                        CurrentPage = rbps.il,
                                        PageCount = rbps.pageSize,
                                        PageWidth = rbps.documentWidth,
                                        PageHeight = rbps.documentHeight,
                                        OffsetX = rbps.x_offset,
                                        OffsetY = rbps.y_offset,
                                        WaterOpacity = rbps.WaterOpacity,
                                        logoTop = rbps.logoTop,
                                        logoBottom = rbps.logoBottom,
                                        CurrentTaskPageCount = rbps.printTaskPageSize,
                                        CurrentTaskPageScript = rbps.printTaskCurrentPage
                                    }
                                );
                            }
                            catch (Exception ps)
                            {
                                logger.Error($"Document page[{rbps.printTaskCurrentPage}] fix item print error:{ps.GetType()} {ps.Message} {Environment.NewLine}{child}");
                                continue;
                            }
                        }
                        //执行j表格打印
                        if (rbps.listJtable.Count > 0)
                        {
                            for (int jt = 0; jt < rbps.listJtable.Count; jt++)
                            {
                                // A null entry ends this page's pass over the jtables, so later
                                // entries wait until nulls are cleared after the loop.
                                if (rbps.listJtable[jt] == null)
                                {
                                    break;
                                }
                                // Each page places the jtable just under the header, or at 20
                                // without one, and ends it at the footer's top: a header height of
                                // 30 and a footer top of 270 give top 30 and height 240.
                                if (rbps.PageHeader != null)
                                {
                                    rbps.listJtable[jt]["top"] = rbps.PageHeader.height;
                                }
                                else
                                {
                                    rbps.listJtable[jt]["top"] = 20;
                                }

                                if (rbps.PageFooter != null)
                                {
                                    rbps.listJtable[jt]["height"] = Convert.ToSingle(rbps.PageFooter.top) - Convert.ToSingle(rbps.listJtable[jt]["top"]);
                                }
                                else
                                {
                                    // Without a footer, the height becomes the page height minus
                                    // 20, but only when the page is taller than 20; otherwise the
                                    // earlier height stays.
                                    if (rbps.documentHeight > 20)
                                    {
                                        rbps.listJtable[jt]["height"] = rbps.documentHeight - 20;
                                    }
                                }


                                // The "jtable" drawer returns what is still left to print, and
                                // that replaces the entry for the next page. A null return marks
                                // the jtable as finished.
                                var objJtable = GraphicsElementLocator.ExecuteRenderGraphicsElement(
                                   PrintItemDictMap.ElementDrawerDict["jtable"],
                                   graphics1,
                                   rbps.listJtable[jt],
                                   new PageEntity
                                   {
                                       Key = _requestID,
                                       IsPrintLight = 1,
                                       CurrentPage = rbps.il,
                                       PageCount = rbps.pageSize,
                                       PageWidth = rbps.documentWidth,
                                       PageHeight = rbps.documentHeight,
                                       OffsetX = _offsetLeft,
                                       OffsetY = _offsetTop
                                       ,WaterOpacity = rbps.WaterOpacity
                                       ,logoTop = rbps.logoTop
                                       ,logoBottom = rbps.logoBottom
                                       ,CurrentTaskPageCount = rbps.printTaskPageSize
                                       ,CurrentTaskPageScript = rbps.printTaskCurrentPage
                                   }
                               );
                                if (objJtable != null)
                                {
                                    rbps.listJtable[jt] = objJtable;
                                }
                                else
                                {
                                    rbps.listJtable[jt] = null;
                                }
                            }
                            // Finished jtables are dropped only after the loop, so the indexes
                            // stay stable while it runs.
                            rbps.listJtable.RemoveAll(x => x == null);
                        }
                        //重复头尾页添加，添加固定元素，重置分页剩余表格数据
                        listResult.Add(bitmap1);
                        graphics1.Dispose();
                    } while (rbps.listTablePlus.Count > 0 || rbps.listJtable.Count > 0);
                }
                
                // A single page is returned as it is; two or more are stacked into one tall
                // bitmap.
                if (listResult.Count == 1)
                {
                    renderBitMap = listResult[0];
                }
                else
                {//多页则合并图片
                    int rbpHeight = listResult.Count * imgHeight;
                    Bitmap newBitmap = new Bitmap(imgWidth, rbpHeight);
                    Graphics g = Graphics.FromImage(newBitmap);

                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                    g.Clear(Color.White);
                    Pen pen = new Pen(Color.Black, 1);
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
                    int baseNum = 0;
                    //layoutRectangle 构造指定维度（float）的矩形
                    foreach (Bitmap tmpImg in listResult)
                    {
                        g.DrawImage(tmpImg, new Point(0, baseNum));
                        g.DrawLine(pen, 0, baseNum + tmpImg.Height + 2, imgWidth, baseNum + tmpImg.Height + 2);
                        g.DrawLine(pen, 0, baseNum + tmpImg.Height + 4, imgWidth, baseNum + tmpImg.Height + 4);
                        baseNum = baseNum + tmpImg.Height + 5;
                    }
                    g.Dispose();
                    renderBitMap = newBitmap;
                }
            }
            catch (Exception dse)
            {
                // Any failure while rendering is logged and turned into null, so RenderImage
                // leaves this document out and carries on with the rest.
                logger.Error("render docment for image error:" + dse.Message);
                renderBitMap = null;
            }
            return renderBitMap;
        }

        /// <summary>
        /// 获取生成后的打印图片
        /// </summary>
        /// <returns></returns>
        public string GetRenderImagePath()
        {
            // Saves as JPEG whatever format the constructor chose. imagePath must already be set,
            // either by the caller or by an earlier local preview. Returns an empty string when
            // nothing rendered.
            Bitmap renderBitMap = GetRenderImage();
            if (renderBitMap != null)
            {
                renderBitMap.Save(imagePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                return imagePath;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// 获取生成后的打印图片
        /// </summary>
        /// <returns></returns>
        private Bitmap GetRenderImage()
        {
            // Every call renders all documents again and adds to the shared size totals.
            List<Bitmap> _renderBitMap = RenderImage();
            // One image is returned directly, two or more are stacked, and none gives null.
            if (_renderBitMap.Count == 1)
            {
                return _renderBitMap[0];
            }
            else if (_renderBitMap.Count > 1 && multiImagesHeight > 0 && multiImagesWidth > 0)
            {
                // Puts the widest width into the same units as the height sum and writes it back
                // to the field: 1700 pixels at ratio 2 gives 8.5. Both values then go through
                // TransInchToDOCPrintInch, are truncated to int and are multiplied by the ratio to
                // give the canvas size.
                multiImagesWidth = multiImagesWidth / 100 / _imageRatio;
                Bitmap newBitmap = new Bitmap((int)UnitTransform.TransInchToDOCPrintInch(multiImagesWidth) * _imageRatio, (int)UnitTransform.TransInchToDOCPrintInch(multiImagesHeight) * _imageRatio);
                Graphics g = Graphics.FromImage(newBitmap);

                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                g.Clear(Color.White);
                Pen pen = new Pen(Color.Black, 1);
                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
                int baseNum = 0;
                int maxWidth = (int)UnitTransform.TransInchToDOCPrintInch(multiImagesWidth);
                //layoutRectangle 构造指定维度（float）的矩形
                foreach (Bitmap tmpImg in _renderBitMap)
                {
                    // Images are stacked top to bottom at the left edge, 5 pixels apart; unlike
                    // renderDocument, no separator lines are drawn.
                    g.DrawImage(tmpImg, new Point(0, baseNum));
                    baseNum = baseNum + tmpImg.Height + 5;
                }
                return newBitmap;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 获取生成后的打印图片的Base64数据
        /// </summary>
        /// <returns></returns>
        public string GetRenderImageBase64Data()
        {
            try
            {
                // Encodes in the format the constructor chose. When nothing rendered a
                // PrintException is raised, and every exception reaches the caller.
                Bitmap renderBitMap = GetRenderImage();
                if (renderBitMap != null)
                {
                    return TELVOVIO.OpenCloudPrint.Common.Utiles.ImageChangeUtile.ImgToBase64String(renderBitMap, _imgType);
                }
                throw new PrintException("生成图片文件失败");
            }
            catch (Exception dse)
            {
                throw dse;
            }
        }

        /// <summary>
        /// 生成打印图片并以约定形式返回：本地路径或字节流
        /// </summary>
        /// <returns></returns>
        public OutputPreviewDetailEntiy ExecPreviewImage(string documentId)
        {
            try
            {
                Bitmap renderBitMap = GetRenderImage();
                if (renderBitMap != null)
                {
                    OutputPreviewDetailEntiy result = new OutputPreviewDetailEntiy();
                    // The cached "picData" setting picks the output. It must contain "base64" or
                    // "local", or a PrintException is raised. When it contains both, the result
                    // carries the Base64 data and a saved file path.
                    string imgType = TELVOVIO.OpenCloudPrint.Common.Utiles.CachUtile.GetValue("picData");
                    if (!imgType.Contains("base64") && !imgType.Contains("local"))
                    {
                        throw new PrintException("No preview image data type");
                    }
                    if (imgType.Contains("base64"))
                    {
                        result.imgdata = TELVOVIO.OpenCloudPrint.Common.Utiles.ImageChangeUtile.ImgToBase64String(renderBitMap, _imgType);
                    }
                    if (imgType.Contains("local"))
                    {
                        // Previews go into a Preview folder under the application's startup path,
                        // which is created on first use.
                        string thisFolderPrinted = System.Windows.Forms.Application.StartupPath + @"\Preview";
                        if (!System.IO.Directory.Exists(thisFolderPrinted))
                        {
                            System.IO.Directory.CreateDirectory(thisFolderPrinted);
                        }
                        // The file name is the document ID with colons, double slashes,
                        // backslashes and question marks removed, then a millisecond timestamp
                        // using the 12-hour clock, then the format's text as the extension; for
                        // the ID "a:b" the name begins "ab".
                        imagePath = string.Format(@"{0}\{1}{2}.{3}", thisFolderPrinted
                            , documentId.Replace(":", "").Replace("//", "").Replace(@"\", "").Replace("?", "")
                            , DateTime.Now.ToString("yyyyMMddhhmmssfff")
                            , _imgType);
                        // Saves in the chosen format. imagePath keeps this path, so a later
                        // GetRenderImagePath call renders again and writes a JPEG to the same
                        // file.
                        renderBitMap.Save(imagePath, _imgType);
                        result.imgpath = imagePath;
                    }
                    return result;
                }
                throw new PrintException("生成图片文件失败");
            }
            catch (Exception dse)
            {
                throw dse;
            }
        }
    }
}
