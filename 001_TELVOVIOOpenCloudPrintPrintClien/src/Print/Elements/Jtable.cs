/*
 * Lays out and draws a JSON-described table onto a Graphics surface, one page-sized slice at a
 * time. ExecuteRender reads the element's settings, draws the header rows, then body rows until
 * the container height runs out, then the summary and footer rows. It returns null when everything
 * has been drawn. It returns the same JObject, with "lists" cut down to the undrawn rows, when it
 * stops early. Row heights come from AutoCalcTrHeight and CalcTextHeight. Cell contents are drawn
 * through printTh and printTr, which hand each child element to the drawer registered for its
 * type. The whiteSpace and border fields are shared state that each render sets before anything
 * reads them.
 */
#region
using System;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;

#endregion

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements
{
    /// <summary>
    /// Table renderer whose per-render settings live in two instance fields, so one instance must
    /// not draw two tables at once.
    /// </summary>
    public class Jtable : RenderElementBase
    {
        /// <summary>
        /// Set from the element on every render; CalcTextHeight measures wrapped text only when
        /// this is "pre-wrap", and text children receive it as their own whiteSpace.
        /// </summary>
        private String whiteSpace = "";
        /// <summary>
        /// Table-wide switch read by DrawLine; when false, no grid line is drawn whatever the
        /// per-cell border says.
        /// </summary>
        private Boolean border = true;

        /// <summary>
        /// 浏览器每个td默认会换行，
        /// 打印机会drawstring会换行
        /// </summary>
        public override JObject ExecuteRender(Graphics g, JObject ja)
        {
            // Any casing of "false" in show suppresses the whole table.
            if (ja["show"] != null && ja["show"].ToString().ToLower() == "false")
            {
                return null;
            }

            var lists = (JArray)ja["lists"] ?? new JArray();
            var headers = new JArray();
            if (!string.IsNullOrEmpty(ja["headers"]?.ToString()))
            {
                headers = (JArray)ja["headers"];
            }

            var footers = new JArray();
            if (!string.IsNullOrEmpty(ja["footers"]?.ToString()))
            {
                footers = (JArray)ja["footers"];
            }

            //添加表格汇总行
            var summaryRow = new JArray();
            if (!string.IsNullOrEmpty(ja["summaryRow"]?.ToString()))
            {
                summaryRow = (JArray)ja["summaryRow"];
            }

            //没有数据退出
            if ((lists == null || lists.Count <= 0) && !(summaryRow != null && summaryRow.Count > 0))
            {
                // Stop only when there are neither body rows nor summary rows; a page that only
                // has to carry the summary over still renders.
                return null;
            }

            // Deep copy of the body rows; drawn rows are removed from this copy so the original
            // array stays intact while it is being iterated.
            var lists2 = JArray.Parse(lists.ToString());

            // A missing height gives a container of 0, and then no row with positive height passes
            // the fit checks below.
            var width = string.IsNullOrEmpty(ja["width"]?.ToString()) ? 0f : UnitTransform.StrDataTransToPrintUnit(ja["width"].ToString());
            var height = string.IsNullOrEmpty(ja["height"]?.ToString()) ? 0f : UnitTransform.StrDataTransToPrintUnit(ja["height"].ToString());

            var top = UnitTransform.StrDataTransToPrintUnit(ja["top"]?.ToString() ?? "0.0");
            var left = UnitTransform.StrDataTransToPrintUnit(ja["left"]?.ToString() ?? "0.0");
            // Page-level offsets shift the whole table, e.g. left 10 with OffsetX 2 draws from x =
            // 12.
            left = PageEntity.OffsetX != 0 ? left + PageEntity.OffsetX : left;
            top = PageEntity.OffsetY != 0 ? top + PageEntity.OffsetY : top;

            // Header rows are drawn only when hideHeader holds the string "false"; the footer and
            // summary flags below follow the same rule.
            var hideHeader = ja["hideHeader"]?.ToString().ToLower() == "false";

            var hideFooter = ja["hideFooter"]?.ToString().ToLower() == "false";
            var hideSummary = ja["hideSummary"]?.ToString().ToLower() == "false";

            var headerAlwaysRender = ja["headerAlwaysRender"]?.ToString().ToLower() == "true";
            var footerAlwaysRender = ja["footerAlwaysRender"]?.ToString().ToLower() == "true";
            whiteSpace= ja["whiteSpace"]?.ToString();

            // Borders are on only when the element's border is "true" in any casing; missing or
            // other values turn them off for this render.
            var borderStr = string.IsNullOrEmpty(ja["border"]?.ToString()) ? "false" : ja["border"]?.ToString().ToLower();
            if (!"true".Equals(borderStr))
            {
                this.border = false;
            }
            else
            {
                this.border = true;
            }

            var tableWidth = 0f;

            //列宽
            if (lists.Count > 0)
            {
                tableWidth = lists[0].Sum(x => Convert.ToSingle(x["width"]));
            }
            else
            {
                if (summaryRow.Count > 0)
                {
                    tableWidth = summaryRow[0].Sum(x => Convert.ToSingle(x["width"]));
                }
                else
                {
                    return null;
                }
            }

            tableWidth = UnitTransform.StrDataTransToPrintUnit(tableWidth.ToString());

            var currentHeight = 0f;
            var headerRenderHeight = 0f;
            
            // On the first page the header is always drawn; on later pages only when
            // headerAlwaysRender is set.
            if (hideHeader && headers != null)
            {
                //表头分页续打
                if (PageEntity.CurrentTaskPageScript == 1 || (PageEntity.CurrentTaskPageScript > 1 && headerAlwaysRender))
                {
                    foreach (var th in headers)
                    {
                        var thChild = (JArray)th;
                        // Starting row height is the largest configured cell height; for example,
                        // cells of 6 and 9 give 9, which AutoCalcTrHeight may then enlarge.
                        var thHeights = UnitTransform.StrDataTransToPrintUnit(thChild.OrderByDescending(a => UnitTransform.StrDataTransToPrintUnit(a["height"]?.ToString())).FirstOrDefault()["height"]?.ToString());
                        thHeights = AutoCalcTrHeight(g, thHeights, thChild, true);
                        headerRenderHeight += thHeights;
                        // currentHeight advances past each header row, so body rows start directly
                        // below the header.
                        currentHeight += printTh(g, left, top + currentHeight, thChild, thHeights);
                    }
                }
            }
           
            // Footer rows are only measured here, so their height can be kept free at the bottom
            // of the container when footerAlwaysRender is set.
            var footerRenderHeight = 0f;

            if (hideFooter)
            {
                //页脚分页续打
                foreach (var th in footers)
                {
                    //获取当前行 最大height;
                    var thChild = (JArray)th;
                    var thHeights = UnitTransform.StrDataTransToPrintUnit(thChild.OrderByDescending(a => UnitTransform.StrDataTransToPrintUnit(a["height"]?.ToString())).FirstOrDefault()["height"]?.ToString());
                    thHeights = AutoCalcTrHeight(g, thHeights, thChild);
                    footerRenderHeight += thHeights;
                }
            }

            //表格底部汇总行(暂不支持分页续打)
            var summaryInfoHeight = 0f;
            // Summary rows are measured up front so they can be drawn only as a whole block
            // further down.
            if (summaryRow != null)
            {
                foreach (var th in summaryRow)
                {
                    //获取当前行 最大height;
                    var thChild = (JArray)th;
                    var thHeights = UnitTransform.StrDataTransToPrintUnit(thChild.OrderByDescending(a => UnitTransform.StrDataTransToPrintUnit(a["height"]?.ToString())).FirstOrDefault()["height"]?.ToString());
                    thHeights = AutoCalcTrHeight(g, thHeights, thChild);
                    summaryInfoHeight += thHeights;
                }
            }

           
            var currenTrHeight = 0f;
            //内容体,body
            foreach (var th in lists)
            {
                //获取当前行 最大height;
                var thChild = (JArray)th;
                var thHeights = UnitTransform.StrDataTransToPrintUnit(thChild.OrderByDescending(a => UnitTransform.StrDataTransToPrintUnit(a["height"]?.ToString())).FirstOrDefault()["height"]?.ToString());
                thHeights = AutoCalcTrHeight(g, thHeights, thChild);
                currenTrHeight += thHeights;

                //页脚分页续打
                if (footerAlwaysRender)
                {
                    // Strict comparison against the room left above the footer: with height 100,
                    // footer 10, used 80 and a row of 10, 90 < 90 fails and the row moves to the
                    // next slice.
                    if ((currentHeight + thHeights) < (height - footerRenderHeight))
                    {
                        currentHeight += printTr(g, left, top + currentHeight, thChild, thHeights);
                        // Rows are drawn in order, so the drawn row is always the first one left
                        // in the copy.
                        lists2.RemoveAt(0);
                    }
                    else
                    {
                        //容器不够高，退出分页
                        ja["lists"] = lists2;
                       
                        //保存上次容器高度，一旦超出容器不打印
                        if (hideFooter)
                        {
                            //页脚分页续打
                            foreach (var th1 in footers)
                            {
                                //获取当前行 最大height;
                                var thChild1 = (JArray)th1;
                                // Footers are drawn right after the last row that fit, not at the
                                // container's bottom edge.
                                var thHeights1 = UnitTransform.StrDataTransToPrintUnit(thChild1.OrderByDescending(a => UnitTransform.StrDataTransToPrintUnit(a["height"]?.ToString())).FirstOrDefault()["height"]?.ToString());
                                thHeights1 = AutoCalcTrHeight(g, thHeights1, thChild1);
                                currentHeight += printTr(g, left, top + currentHeight, thChild1, thHeights1);
                            }
                        }

                        // A non-null result carries the remaining rows in "lists" for the next
                        // page.
                        return ja;
                    }
                }
                else
                {
                    //不带页脚分页续打
                    if ((currentHeight + thHeights) < height)
                    {
                        // Without a reserved footer the whole container height is available to
                        // body rows.
                        currentHeight += printTr(g, left, top + currentHeight, thChild, thHeights);
                        lists2.RemoveAt(0);
                    }
                    else
                    {
                        //容器不够高，退出分页
                        ja["lists"] = lists2;
                        // No footer is drawn on an early exit in this mode.
                        return ja;
                    }
                }
            }
            
            // Reached only after every body row was drawn, so lists2 is empty from here on.
            if (hideSummary)
            {
                if (summaryRow != null)
                {
                    //局部容器
                    if ((currentHeight + summaryInfoHeight) < (height - footerRenderHeight))
                    {
                        // The summary needs room for all its rows plus the footer reserve, even
                        // when footerAlwaysRender is off.
                        foreach (var th in summaryRow)
                        {
                            var thChild = (JArray)th;
                            var thHeights = UnitTransform.StrDataTransToPrintUnit(thChild.OrderByDescending(a => UnitTransform.StrDataTransToPrintUnit(a["height"]?.ToString())).FirstOrDefault()["height"]?.ToString());
                            thHeights = AutoCalcTrHeight(g, thHeights, thChild);
                            currentHeight += printTr(g, left, top + currentHeight, thChild, thHeights);
                        }
                    }
                    else
                    {
                        //容器不够高，退出分页
                        ja["lists"] = lists2;

                        // The returned "lists" is empty here, so the next call draws the summary
                        // alone, allowed by the empty-lists check at the top.
                        if (hideFooter)
                        {
                            //页脚分页续打
                            foreach (var th1 in footers)
                            {
                                //获取当前行 最大height;
                                var thChild1 = (JArray)th1;
                                var thHeights1 = UnitTransform.StrDataTransToPrintUnit(thChild1.OrderByDescending(a => UnitTransform.StrDataTransToPrintUnit(a["height"]?.ToString())).FirstOrDefault()["height"]?.ToString());
                                thHeights1 = AutoCalcTrHeight(g, thHeights1, thChild1);
                                currentHeight += printTr(g, left, top + currentHeight, thChild1, thHeights1);
                            }
                        }

                        // Returning here keeps the final footer from being drawn twice.
                        return ja;
                    }

                }


            }

            
            // Final footer, placed directly after the body or summary rows.
            if (hideFooter)
            {
                //页脚分页续打
                foreach (var th in footers)
                {
                    //获取当前行 最大height;
                    var thChild = (JArray)th;
                    var thHeights = UnitTransform.StrDataTransToPrintUnit(thChild.OrderByDescending(a => UnitTransform.StrDataTransToPrintUnit(a["height"]?.ToString())).FirstOrDefault()["height"]?.ToString());
                    thHeights = AutoCalcTrHeight(g, thHeights, thChild);
                    currentHeight += printTr(g, left, top + currentHeight, thChild, thHeights);
                }
            }

            // Null signals that nothing is left to draw.
            return null;
        }

        /// <summary>
        /// Draws a table nested in a cell, in the cell's box; rows that do not fit are left out.
        /// This renderer is shared, so the outer table's settings are kept around the call.
        /// </summary>
        public override void ExecuteRender(Graphics g, JObject ja, float pX, float pY, float trHeight, float tdWidth)
        {
            // The inner render overwrites whiteSpace and border from the nested element, so the
            // outer values are captured first.
            var outerWhiteSpace = whiteSpace;
            var outerBorder = border;
            // The leftover rows returned by the inner render are dropped.
            ExecuteRender(g, AtCell(ja, pX, pY, trHeight, tdWidth));
            whiteSpace = outerWhiteSpace;
            border = outerBorder;
        }

        /// <summary>
        /// 画表格框线
        /// </summary>
        /// <param name="g"></param>
        /// <param name="sX"></param>
        /// <param name="sY"></param>
        /// <param name="eX"></param>
        /// <param name="eY"></param>
        /// <param name="pen"></param>
        private void DrawLine(Graphics g, float sX, float sY, float eX, float eY, Pen pen = null)
        {
            // Callers pass no pen, so every line is drawn in black.
            if (pen == null)
            {
                pen = Pens.Black;
            }

            // Per-cell border checks happen in the callers; this gate applies the table-wide
            // switch.
            if (border)
            {
                g.DrawLine(pen, new PointF(sX, sY), new PointF(eX, eY));
            }
        }

        /// <summary>
        /// 一行表头打印
        /// </summary>
        /// <param name="g"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="tds"></param>
        /// <param name="trHeight"></param>
        /// <returns></returns>
        private float printTh(Graphics g, float x, float y, JArray tds, float trHeight)
        {
            // Running x offset within the row; hidden cells add no width, so the cells after them
            // shift left.
            var pxX = 0f;
            foreach (var th in tds)
            {
                // A cell without a show field counts as hidden.
                if (th["show"] == null || th["show"].ToString().ToLower() != "true")
                {
                    continue;
                }

                var border = th["border"]?.ToString();
                var thWidth = UnitTransform.StrDataTransToPrintUnit(th["width"]?.ToString());

                // Children are drawn in the cell box at the same origin, each given the full row
                // height and cell width.
                var thChild = (JArray)th["children"];
                //画每个td边框

                var pointx = x + pxX;
                var pointy = y;
                if (thChild != null && thChild.Count > 0)
                {
                    foreach (var thc in thChild)
                    {
                        var popType = thc["type"]?.ToString();
                        switch (popType)
                        {
                            case "jtext":
                            case "text":
                                popType = "jtext";
                                // Header text shows the alias rather than a data value.
                                thc["value"] = thc["alias"]; //打印别名
                                thc["whiteSpace"] = this.whiteSpace;
                                break;
                        }

                        // The type string is lowercased to look up the drawer; text and jtext
                        // share the "jtext" drawer.
                        GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[popType.ToLower()], g, (JObject)thc, this.PageEntity, pointx, pointy, trHeight, thWidth);
                    }
                }

                // Edges are drawn after the contents, so lines sit on top of any child drawing;
                // neighbouring cells each draw their shared edge.
                pxX += thWidth;
                // A cell border of "0" leaves that cell unframed; any other value or no value
                // draws all four edges.
                if (border != "0")
                {
                    DrawLine(g, pointx, y, pointx, y + trHeight);
                    DrawLine(g, pointx, y, pointx + thWidth, y);
                    DrawLine(g, pointx + thWidth, y, pointx + thWidth, y + trHeight);
                    DrawLine(g, pointx, y + trHeight, pointx + thWidth, y + trHeight);
                }
            }

            // Returns the height it was given so the caller can advance its y position.
            return trHeight;
        }

        //自动计算当前行td的最大高度
        private float AutoCalcTrHeight(Graphics g, float trHeight, JArray tds, bool isTableHeader = false)
        {
            // Every td must be a JObject; cells hidden by show still count toward the height.
            foreach (JObject th in tds)
            {
                //获取当前单元格所有子元素  //当前行中所有列子元素最大高度
                var trHeight2 = 0.0f;
                //单元格宽度
                var tdWidth = UnitTransform.StrDataTransToPrintUnit(th["width"]?.ToString());

                // Children stack vertically in the height sum, so a cell's need is the total of
                // its children's heights.
                if (th.ContainsKey("children") && th["children"].Type == JTokenType.Array)
                {
                    // Works on a parsed copy, so assigning alias to value here changes only the
                    // measurement, not the data printTh later draws.
                    var thChild = JArray.Parse(th["children"].ToString());

                    foreach (JObject thc in thChild)
                    {
                        //获取当前单元格子元素 高度
                        var thc_type = thc["type"].ToString();

                        // Every child must carry a type or ToString throws; non-text children add
                        // their configured height.
                        var thc_height = UnitTransform.StrDataTransToPrintUnit(thc["height"]?.ToString());

                        //文本元素高度根据内容动态计算
                        if (!string.IsNullOrEmpty(thc_type) && (thc_type == "text" || thc_type == "jtext"))
                        {
                            //表头单元格没有权限配置打印内容，默认为别名
                            if (isTableHeader)
                            {
                                // Measures the alias for header text so the height matches what
                                // printTh prints.
                                thc["value"] = thc["alias"];
                            }

                            //单元格子元素有内容，高度动态计算
                            thc_height = CalcTextHeight(g, thc, tdWidth);
                        }

                        //统计当前行列子元素「文本元素高度」&「子元素高度」
                        trHeight2 += thc_height;
                    }
                }

                //当前行内列简单元素最大高度
                trHeight = trHeight > trHeight2 ? trHeight : trHeight2;
            }

            // Result is the largest of the starting height and every cell's child total; for
            // example, start 8, cells summing to 11 and 7 give 11.
            return trHeight;
        }

        //计算文本类型单元格动态高度
        private float CalcTextHeight(Graphics g, JObject jo, float tdWidth)
        {
            // Text height never drops below its configured height; it can only grow.
            var finalHeight = 0f;
            var ri_height = UnitTransform.StrDataTransToPrintUnit(jo["height"]?.ToString());

            // Empty or missing text keeps the configured height without measuring.
            if (string.IsNullOrEmpty(jo["value"]?.ToString()))
            {
                return ri_height;

            }

            finalHeight = ri_height;

            var drawString = jo["value"]?.ToString();

            //计算渲染最终高度
            if (whiteSpace == "pre-wrap")
            {
                // Measurement happens only in pre-wrap mode; otherwise the configured height is
                // returned unchanged.
                var pfFamily = string.IsNullOrEmpty(jo["fontFamily"]?.ToString()) ? "微软雅黑" : jo["fontFamily"]?.ToString();

                // Font size is the converted fontSize minus a fixed 1.57, or 4.0 when none is
                // given.
                var pfSize = string.IsNullOrEmpty(jo["fontSize"]?.ToString()) ? 4.0f : UnitTransform.StrDataTransToPrintUnit(jo["fontSize"].ToString()) - 1.57f;
                var pfWeight = string.IsNullOrEmpty(jo["fontWeight"]?.ToString()) ? "normal" : jo["fontWeight"]?.ToString();
                                
                var alignItem = string.IsNullOrEmpty(jo["alignItem"]?.ToString()) ? "center" : jo["alignItem"].ToString();
                var justifyContent = string.IsNullOrEmpty(jo["justifyContent"]?.ToString()) ? "center" : jo["justifyContent"].ToString();

                // Only "bold" changes the style; other weights measure as regular.
                var fontStyle = pfWeight == "bold" ? FontStyle.Bold : FontStyle.Regular;

                // The font is created per measurement and disposed right after MeasureString.
                var pfont = new Font(pfFamily, pfSize, fontStyle);
                var format = StringFormat.GenericTypographic;
                format.FormatFlags = StringFormatFlags.NoClip;
                switch (alignItem)
                {
                    case "center":
                        format.LineAlignment = StringAlignment.Center;
                        break;
                    case "flex-start":
                        format.LineAlignment = StringAlignment.Near;
                        break;
                    case "flex-end":
                        format.LineAlignment = StringAlignment.Far;
                        break;
                }

                switch (justifyContent)
                {
                    case "center":
                        format.Alignment = StringAlignment.Center;
                        break;
                    case "flex-start":
                        format.Alignment = StringAlignment.Near;
                        break;
                    case "flex-end":
                        format.Alignment = StringAlignment.Far;
                        break;
                }


                // 计算某段文字在特定字体下的尺寸
                var renderTextSize = g.MeasureString(drawString, pfont, (int)tdWidth, format);
                // MeasureString wraps at the cell width truncated to an int.
                pfont.Dispose();

                //计算因文本的高度需扩变的高度
                if (renderTextSize.Height > ri_height)
                {
                    // For example, configured 6 and measured 9.5 give 9.5; measured 4 leaves 6.
                    finalHeight = renderTextSize.Height;
                }
            }

            return finalHeight;
        }

        /// <summary>
        /// 一行表形打印
        /// </summary>
        /// <param name="g"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="tds"></param>
        /// <param name="trHeight"></param>
        /// <returns></returns>
        private float printTr(Graphics g, float x, float y, JArray tds, float trHeight)
        {
            var pxX = 0f;
            foreach (var th in tds)
            {
                // Same visibility rule as header cells: show must be "true".
                if (th["show"] == null || th["show"].ToString().ToLower() != "true")
                {
                    continue;
                }

                // A per-cell border value, read independently of the table-wide border field.
                var border = th["border"]?.ToString();
                var thWidth = UnitTransform.StrDataTransToPrintUnit(th["width"]?.ToString());

                var thChild = (JArray)th["children"];
                //画每个td边框

                var pointx = x + pxX;
                var pointy = y;
                if (thChild != null && thChild.Count > 0)
                {
                    foreach (var thc in thChild)
                    {
                        var popType = thc["type"]?.ToString();
                        switch (popType)
                        {
                            // Body text keeps its own value; only the whiteSpace setting is passed
                            // down.
                            case "text":
                            case "jtext":
                                popType = "jtext";
                                thc["whiteSpace"] = this.whiteSpace;
                                break;
                            // The "stable" type is dispatched under the "jtable" key, so both
                            // types share one drawer.
                            case "jtable":
                            case "stable":
                                popType = "jtable";
                                break;
                        }

                        // A nested table child receives the cell origin, row height and cell width
                        // as its box.
                        GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[popType.ToLower()], g, (JObject)thc, this.PageEntity, pointx, pointy, trHeight, thWidth);
                    }
                }

                pxX += thWidth;
                // The framing rule matches printTh, so header and body grids line up.
                if (border != "0")
                {
                    DrawLine(g, pointx, y, pointx, y + trHeight);
                    DrawLine(g, pointx, y, pointx + thWidth, y);
                    DrawLine(g, pointx + thWidth, y, pointx + thWidth, y + trHeight);
                    DrawLine(g, pointx, y + trHeight, pointx + thWidth, y + trHeight);
                }
            }

            return trHeight;
        }

        /// <summary>
        /// 页脚汇总打印
        /// </summary>
        /// <param name="g"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="tds"></param>
        /// <returns></returns>
        private float printFooter(Graphics g, float x, float y, JArray tds)
        {
            //画左边框线
            var max_height = tds.OrderByDescending(a => UnitTransform.StrDataTransToPrintUnit(a["height"]?.ToString())).FirstOrDefault();
            // Row height is the largest configured cell height, with no growth for text.
            var height = UnitTransform.StrDataTransToPrintUnit(max_height["height"]?.ToString());
            // The left edge is drawn once, and each cell adds its right edge, so no edge is drawn
            // twice.
            DrawLine(g, x, y, x, y + height);
            var currentWidth = 0f; //当前x轴累加宽度
            foreach (var th in tds)
            {
                var thWidth = UnitTransform.StrDataTransToPrintUnit(th["width"]?.ToString());

                var thChild = (JArray)th["children"];
                if (thChild != null && thChild.Count > 0)
                {
                    var pointx = x + currentWidth;
                    var pointy = y;

                    foreach (var thc in thChild)
                    {
                        var rendType = thc["type"]?.ToString();
                        switch (rendType)
                        {
                            case "text":
                                rendType = "jtext";
                                // Footer text prints its formulaOutput; jtext children keep their
                                // own value.
                                thc["value"] = thc["formulaOutput"];
                                break;
                        }

                        GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[rendType.ToLower()], g, (JObject)thc, this.PageEntity, pointx, pointy, height, thWidth);
                    }
                }

                currentWidth += thWidth;
                // Unlike the row printers, this draws every cell, whatever its show value.
                DrawLine(g, x + currentWidth, y, x + currentWidth, y + height);
            }

            // The bottom line spans the summed width; no top line is drawn.
            DrawLine(g, x, y + height, x + currentWidth, y + height);//画底边

            // The height returned for a footer row is its largest configured cell height.
            return height;
        }
    }
}
