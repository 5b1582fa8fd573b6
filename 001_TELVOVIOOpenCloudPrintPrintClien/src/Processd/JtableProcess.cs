/*
 * Estimates how many printed pages a table described in JSON will take, before it is drawn. The
 * constructor stores the table token, a GDI+ Graphics used only to measure text, and the page and
 * page-band heights. CalTablePageSize reads the header, footer, summary and body rows and sizes
 * each row through AutoCalcTrHeight, then walks the body rows to fill pages. AutoCalcTrHeight
 * calls CalcTextHeight for text cells, and CalcTextHeight reads the whiteSpace field that
 * CalTablePageSize sets first, so wrapped text is measured only in the course of that call.
 */
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Linq;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Processd
{
    public class JtableProcess
    {
        /// <summary>
        /// The table JSON; the keys read below are lists, headers, footers, summaryRow, height,
        /// whiteSpace and the hide and alwaysRender flags.
        /// </summary>
        readonly JToken Table;
        /// <summary>
        /// Used only for MeasureString; nothing is drawn here.
        /// </summary>
        readonly Graphics g;
        float HeaderHeight = 0;
        float FooterHeight = 0;
        float PageHeight = 0;
        float PageHeaderHeight = 0;
        float PageFooterHeight = 0;
        /// <summary>
        /// Set from the table's whiteSpace key each time CalTablePageSize runs; CalcTextHeight
        /// measures wrapped text only when it is "pre-wrap".
        /// </summary>
        string whiteSpace = "";

        public JtableProcess(JToken jtable, Graphics ga, float pageHeight, float pageHeaderHeight, float pageFooterHeight)
        {
            this.Table = jtable;
            // A page height of 0 means none was supplied, so the table's own height, converted to
            // print units, is used instead.
            PageHeight = pageHeight;//开放外部设置
            if (PageHeight == 0)
            {
                PageHeight = UnitTransform.StrDataTransToPrintUnit(jtable["height"]?.ToString());
            }
            PageHeaderHeight = pageHeaderHeight;
            PageFooterHeight = pageFooterHeight;
            g = ga;
        }

        public int CalTablePageSize()
        {
            // Starts at one page, so a null table or a table with no rows still counts as a single
            // page.
            int PageSize = 1;
            float tableHeight = 0f;
            if (Table != null)
            {
                // A missing lists key gives an empty body; headers, footers and summaryRow are
                // cast only when their token's text is non-empty, so an absent key leaves an empty
                // array.
                JArray lists = (JArray)Table["lists"] ?? new JArray();
                JArray headers = new JArray();
                if (!string.IsNullOrEmpty(Table["headers"]?.ToString()))
                {
                    headers = (JArray)Table["headers"];
                }
                JArray footers = new JArray();
                if (!string.IsNullOrEmpty(Table["footers"]?.ToString()))
                {
                    footers = (JArray)Table["footers"];
                }
                JArray summaryRow = new JArray();
                if (!string.IsNullOrEmpty(Table["summaryRow"]?.ToString()))
                {
                    summaryRow = (JArray)Table["summaryRow"];
                }
                float top = Convert.ToSingle(Table["top"]);
                // Each band is shown only when its hide flag is the string "false" in any case, so
                // a missing flag hides it; the alwaysRender flags need "true" instead.
                bool showHeader = Table["hideHeader"]?.ToString().ToLower() == "false";
                bool showFooter = Table["hideFooter"]?.ToString().ToLower() == "false";
                bool showSummary = Table["hideSummary"]?.ToString().ToLower() == "false";
                bool headerAlwaysRender = Table["headerAlwaysRender"]?.ToString().ToLower() == "true";
                bool footerAlwaysRender = Table["footerAlwaysRender"]?.ToString().ToLower() == "true";
                // Must be set before any row is measured, since CalcTextHeight reads it.
                whiteSpace = Table["whiteSpace"]?.ToString();
                // The first page's space starts from the table's own "height", while later pages
                // use PageHeight.
                tableHeight = UnitTransform.StrDataTransToPrintUnit(Table["height"]?.ToString());
                // These locals, not the fields of the same name, hold the band totals used below.
                float HeaderHeight = 0;
                float FooterHeight = 0;
                float SummaryHeight = 0;
                float HeaderlineHeight = 0;

                if (showHeader && headers != null)
                {
                    foreach (JToken header in headers)
                    {
                        JArray jheader = (JArray)header;
                        // A row starts at the largest declared cell height in it; AutoCalcTrHeight
                        // can then only raise it to fit the cell content.
                        float trHeaderHeight = UnitTransform.StrDataTransToPrintUnit(jheader.OrderByDescending(a => UnitTransform.StrDataTransToPrintUnit(a["height"]?.ToString())).FirstOrDefault()["height"]?.ToString());
                        trHeaderHeight = AutoCalcTrHeight(g, trHeaderHeight, jheader, true);
                        HeaderHeight += trHeaderHeight;
                    }

                }
                if (showFooter && footers != null)
                {
                    foreach (JToken footer in footers)
                    {
                        JArray jfooter = (JArray)footer;
                        float trFooterHeight = UnitTransform.StrDataTransToPrintUnit(jfooter.OrderByDescending(a => UnitTransform.StrDataTransToPrintUnit(a["height"]?.ToString())).FirstOrDefault()["height"]?.ToString());
                        trFooterHeight = AutoCalcTrHeight(g, trFooterHeight, jfooter);
                        FooterHeight += trFooterHeight;
                    }

                }
                if (showSummary && summaryRow != null)
                {
                    foreach (JToken summary in summaryRow)
                    {
                        JArray jsummary = (JArray)summary;
                        float trSummaryHeight = UnitTransform.StrDataTransToPrintUnit(jsummary.OrderByDescending(a => UnitTransform.StrDataTransToPrintUnit(a["height"]?.ToString())).FirstOrDefault()["height"]?.ToString());
                        trSummaryHeight = AutoCalcTrHeight(g, trSummaryHeight, jsummary);
                        SummaryHeight += trSummaryHeight;
                    }
                }
                // First-page space is the table height less the header, which is counted here
                // whenever it is shown, and less the footer only if it repeats on every page.
                float pageSizeHeight = tableHeight - HeaderHeight;
                if (footerAlwaysRender)
                {
                    pageSizeHeight -= FooterHeight;
                }

                int ItemsIndex = 0;
                foreach (JToken lt in lists)
                {
                    ItemsIndex++;
                    JArray items = (JArray)lt;
                    float trheight = UnitTransform.StrDataTransToPrintUnit(items.OrderByDescending(a => UnitTransform.StrDataTransToPrintUnit(a["height"]?.ToString())).FirstOrDefault()["height"]?.ToString());
                    trheight = AutoCalcTrHeight(g, trheight, items);
                    HeaderlineHeight += trheight;
                    // The test is strict, so a row that exactly fills the space left goes to the
                    // next page. Example: table height 100, header 10, rows of 30 leave 90, 60,
                    // then 30, and the third row moves to page 2.
                    if ((pageSizeHeight) > trheight)
                    {
                        pageSizeHeight -= trheight;
                    }
                    else
                    {
                        // Each page band of height 0 adds 20 units of margin. Example: PageHeight
                        // 297, page header 0, page footer 15 gives 297 - 0 - 15 - 20 = 262 units
                        // for rows.
                        int paddingTopAndBottom = 0;
                        if (PageHeaderHeight == 0)
                        {
                            paddingTopAndBottom += 20;
                        }
                        if (PageFooterHeight == 0)
                        {
                            paddingTopAndBottom += 20;
                        }
                        pageSizeHeight = PageHeight - PageHeaderHeight - PageFooterHeight - paddingTopAndBottom;

                        // On later pages the table header and footer take space only if they are
                        // set to repeat.
                        if (headerAlwaysRender)
                        {
                            pageSizeHeight -= HeaderHeight;
                        }
                        if (footerAlwaysRender)
                        {
                            pageSizeHeight -= FooterHeight;
                        }

                        // The row that overflowed opens the new page and its height is taken from
                        // it; a row taller than a full page still adds just one page.
                        PageSize++;
                        pageSizeHeight -= trheight;
                    }
                }
                
                // The summary must fit in what is left on the last page, or it takes a page of its
                // own. Example: 12 left and a summary of 15 adds a page.
                if (pageSizeHeight - SummaryHeight < 0)
                {
                    PageSize++;
                }
                else
                {
                    // A footer that does not repeat is counted once after the summary, so it must
                    // fit too. With 12 left, summary 5 and footer 10, 12 - 5 - 10 is below 0 and a
                    // page is added.
                    if (!footerAlwaysRender)
                    {
                        if (pageSizeHeight - SummaryHeight - FooterHeight < 0)
                        {
                            PageSize++;
                        }
                    }
                }
            }
            return PageSize;
        }

        /// <summary>
        /// 自动计算表格行的高度
        /// </summary>
        /// <param name="g"></param>
        /// <param name="trHeight"></param>
        /// <param name="tds"></param>
        /// <param name="isTableHeader"></param>
        /// <returns></returns>
        private float AutoCalcTrHeight(Graphics g, float trHeight, JArray tds, bool isTableHeader = false)
        {
            // A cell's content height is the sum of its children's heights, as they stack; the row
            // keeps the larger of its height so far and each cell's sum. Example: declared 8 and
            // one cell with children of 5 and 6 gives 11.
            foreach (JObject td in tds)
            {
                float tdcauHeight = 0.0f;
                float tdWidth = UnitTransform.StrDataTransToPrintUnit(td["width"]?.ToString());
                if (td.ContainsKey("children") && td["children"].Type == JTokenType.Array)
                {
                    // The children are parsed from the token's text, so the loop works on new
                    // objects, not on those held in td.
                    JArray children = JArray.Parse(td["children"].ToString());

                    foreach (JObject child in children)
                    {
                        string type = child["type"].ToString();
                        float textHeight = UnitTransform.StrDataTransToPrintUnit(child["height"]?.ToString());
                        if (!string.IsNullOrEmpty(type) && (type == "text" || type == "jtext"))
                        {
                            // In header rows the text value is filled from "alias" in place, as
                            // the header is drawn, so the JSON is changed before it is measured.
                            if (isTableHeader)
                            {
                                child["value"] = child["alias"];
                            }
                            textHeight = CalcTextHeight(g, child, tdWidth);
                        }
                        // Non-text children add only their declared height.
                        tdcauHeight += textHeight;
                    }
                }
                trHeight = trHeight > tdcauHeight ? trHeight : tdcauHeight;
            }
            return trHeight;
        }
        /// <summary>
        /// 通过字符串长度计算高度
        /// </summary>
        /// <param name="g"></param>
        /// <param name="jo"></param>
        /// <param name="tdWidth"></param>
        /// <returns></returns>
        private float CalcTextHeight(Graphics g, JObject jo, float tdWidth)
        {
            // Returns the declared height unless the text, wrapped to the cell width, measures
            // taller.
            float autoHeight = 0f;
            float ojHeight = UnitTransform.StrDataTransToPrintUnit(jo["height"]?.ToString());
            // An empty or missing value keeps the declared height.
            if (string.IsNullOrEmpty(jo["value"]?.ToString()))
            {
                return ojHeight;
            }
            autoHeight = ojHeight;
            //白名单，目前只处理 pre-wrap的类型
            switch (whiteSpace)
            {
                case "pre-wrap":
                    string fontFamily = jo["fontFamily"]?.ToString();
                    fontFamily = string.IsNullOrEmpty(fontFamily) ? "微软雅黑" : jo["fontFamily"]?.ToString();
                    // A missing fontSize falls back to 4.0; otherwise the converted size is
                    // reduced by a fixed 1.57.
                    float fontSize = string.IsNullOrEmpty(jo["fontSize"]?.ToString()) ? 4.0f : UnitTransform.StrDataTransToPrintUnit(jo["fontSize"].ToString()) - 1.57f;
                    string fontWeight = string.IsNullOrEmpty(jo["fontWeight"]?.ToString()) ? "normal" : jo["fontWeight"]?.ToString();
                    string alignItem = string.IsNullOrEmpty(jo["alignItem"]?.ToString()) ? "center" : jo["alignItem"].ToString();
                    string justifyContent = string.IsNullOrEmpty(jo["justifyContent"]?.ToString()) ? "center" : jo["justifyContent"].ToString();
                    //是否加粗
                    FontStyle fp = fontWeight == "bold" ? FontStyle.Bold : FontStyle.Regular;
                    Font font = FontUtility.CreateFont(fontFamily, fontSize, fp);

                    StringFormat sf = StringFormat.GenericTypographic;
                    sf.FormatFlags = StringFormatFlags.NoClip;
                    switch (alignItem)
                    {
                        case "center":
                            sf.LineAlignment = StringAlignment.Center;//文本竖对齐
                            break;
                        case "flex-start":
                            sf.LineAlignment = StringAlignment.Near;
                            break;
                        case "flex-end":
                            sf.LineAlignment = StringAlignment.Far;
                            break;
                    }
                    switch (justifyContent)
                    {
                        case "center":
                            sf.Alignment = StringAlignment.Center;//文本横对齐
                            break;
                        case "flex-start":
                            sf.Alignment = StringAlignment.Near;
                            break;
                        case "flex-end":
                            sf.Alignment = StringAlignment.Far;
                            break;
                    }
                    string drawString = jo["value"]?.ToString();
                    // The width is cut to a whole number and the text wraps within it; the
                    // measured height replaces the declared one only when larger, so a row never
                    // shrinks.
                    var nowHeight = g.MeasureString(drawString, font, (int)tdWidth, sf).Height;
                    if (nowHeight > ojHeight)
                    {
                        autoHeight = nowHeight;
                    }
                    // The font is made for each call and disposed once the text is measured.
                    font.Dispose();
                    break;
                default:
                    break;
            }
            return autoHeight;
        }
    }
}
