/*
 * Renders one page of a templated document on each PrintPage event and decides whether the job
 * continues. When both table lists are empty, the call draws the template through excutePrintData.
 * Otherwise each call draws the page header and footer, the next slice of each TablePlus, the
 * elements tied below a finished table, the fixed items, and the next slice of each jtable. The
 * tables keep their remaining rows between calls in listTablePlus and listJtable and are dropped
 * once drawn out. Every element is drawn through GraphicsElementLocator, using a drawer chosen by
 * the element's lower-cased type.
 */
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.exception;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd.Entity;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Linq;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.impl
{
    internal class RenderMultiPrintServiceImp : RenderBasePrintServiceImp
    {
        //每个打印的实现都要重载，否则公共方法只会打印一张
        public override void docToPrint_PrintPage(object sender, PrintPageEventArgs e)
        {                        
            // The logged page number is il plus one.
            logger.Info(string.Format("Document page [{0}] render...", il+1));
            try
            {
                //渲染table时token有问题无限

                e.HasMorePages = true;

                //分解渲染彻底杜绝make token is invalid
                if (listTablePlus.Count < 1 && listJtable.Count<1)
                {
                    // With no pending tables the task counts as a single page, so page scripts see
                    // page 1 of 1. il advances only in this branch.
                    printTaskPageSize = 1;
                    printTaskCurrentPage = 1;
                    excutePrintData(e.Graphics, 1);
                    il++;
                }
                else
                {
                    // printTaskCurrentPage counts the table continuation pages and is passed as
                    // CurrentTaskPageScript to the header, footer and fixed items.
                    printTaskCurrentPage++;
                    // Header children are looked up in ElementDrawerDict through the indexer. An
                    // unknown type therefore throws, reaches the outer catch and ends the job with
                    // a PrintException.
                    if (PageHeader != null && documentHeaderHeight > 0 && PageHeader.children.Count > 0)
                    {
                        foreach (JObject jsonObj in PageHeader.children)
                        {
                            string flag = jsonObj["type"].ToString();
                            GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[flag.ToLower()], e.Graphics, jsonObj, new PageEntity()
                            {
                                Key = requestId + "-" + _documentId,
                                IsPrintLight = 1,
                                CurrentPage = il,
                                PageCount = pageSize,
                                PageWidth = documentWidth,
                                PageHeight = documentHeight,
                                OffsetX = x_offset,
                                OffsetY = y_offset,
                                WaterOpacity = WaterOpacity,
                                logoTop = logoTop,
                                logoBottom = logoBottom,
                                CurrentTaskPageCount=printTaskPageSize,
                                CurrentTaskPageScript=printTaskCurrentPage
                            });
                        }
                    }

                    // The footer follows the same rules as the header, including the failure on an
                    // unknown element type.
                    if (PageFooter != null && documentFooterHeight > 0 && PageFooter.children.Count > 0)
                    {
                        foreach (JObject jsonObj in PageFooter.children)
                        {
                            string flag = jsonObj["type"].ToString();
                            GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[flag.ToLower()], e.Graphics, jsonObj, new PageEntity()
                            {
                                Key = requestId + "-" + _documentId,
                                IsPrintLight = 1,
                                CurrentPage = il,
                                PageCount = pageSize,
                                PageWidth = documentWidth,
                                PageHeight = documentHeight,
                                OffsetX = x_offset,
                                OffsetY = y_offset,
                                WaterOpacity = WaterOpacity,
                                logoTop = logoTop,
                                logoBottom = logoBottom,
                                CurrentTaskPageCount = printTaskPageSize,
                                CurrentTaskPageScript = printTaskCurrentPage
                            });
                        }
                    }


                    if (listTablePlus.Count > 0)
                    {                        
                        for (int i = 0; i <listTablePlus.Count; i++)
                        {
                            try
                            {
                                TablePlusPro tb_pro = listTablePlus[i];

                                // pintTableData takes tpp by ref and may change it or its rows, so
                                // the result is written back into listTablePlus below.
                                TablePlus tpp = tb_pro.Table;
                                //Thead=null，h_rows=null 会报错
                                List<Tr> h_rows = null;
                                // The header rows are captured before drawing so they can be put
                                // back for the next page.
                                if (tpp.Thead != null)
                                {
                                    h_rows = tpp.Thead.Rows;
                                }                                                       
                                //设置cell模式
                                printTablePlus.cellMode = tb_pro.CellMode;

                                
                                // Every continuation page starts the table 20 units from the top,
                                // whatever its position in the template.
                                tb_pro.Top = 20;
                                // 求得最大上边界
                                float tabHeight = 0;
                                // Unless pageFilter is "1", the table stops at the highest element
                                // placed below it; e.g. items below at top 300 and 180 give 180 -
                                // 20 = 160. Without such items, or when pageFilter is "1", the
                                // table runs to 5 units above the page bottom; e.g. 1123 - 20 - 5
                                // = 1098.
                                if (pageFilter != "1")
                                {
                                    if (tb_pro.ItemBelowTable.Count > 0)
                                    {
                                        // Convert.ToSingle makes the ordering numeric, so tops
                                        // stored as strings or numbers compare by value.
                                        JToken jt = tb_pro.ItemBelowTable.OrderBy(x => Convert.ToSingle(x["top"])).FirstOrDefault();
                                        float jh = (float)jt["top"];
                                        tabHeight = jh - tb_pro.Top;
                                    }
                                    else
                                    {
                                        tabHeight = documentHeight - tb_pro.Top - 5;
                                    }
                                    
                                }
                                else
                                {
                                    tabHeight = documentHeight - tb_pro.Top - 5;
                                }


                                printTablePlus.pintTableData(e.Graphics, ref tpp, tb_pro.Left, tb_pro.Top, tb_pro.Width, tabHeight, 0);

                                
                                //去除当前页的表格渲染不了，下一页信息不会替换；减多少行

                                if (tpp.IsNext && tb_pro.ShowHeader == "1" && h_rows!=null && h_rows.Count > 0)
                                {
                                    // Puts back the captured header rows when rows remain and
                                    // ShowHeader is "1", so the header repeats on the next page.
                                    tpp.Thead.Rows = h_rows;
                                }

                                //设置只打印一页后并清空行列表
                                if (pageFilter == "0")
                                {
                                    // pageFilter "0" limits each table to one page: the table is
                                    // marked finished and its remaining rows are never drawn.
                                    tpp.IsNext = false;                                    
                                }

                                //更新行数
                                listTablePlus[i].Table = tpp;

                                //剩余的表格信息行数为0时，画与表格关联的图形
                                if (!tpp.IsNext && tb_pro.ItemBelowTable.Count > 0)
                                {
                                    //清空当前待渲染桌表格的其他元素

                                    List<JToken> relatedElements = tb_pro.ItemBelowTable.ToList();

                                    // Iterates a copy because entries are removed from
                                    // ItemBelowTable inside the loop, so the removals do not
                                    // disturb the enumeration.
                                    foreach (JObject jp in relatedElements)
                                    {
                                        try
                                        {
                                            string flag = jp["type"].ToString();

                                            // Elements with no type, or a type with no registered
                                            // drawer, are dropped without drawing.
                                            if (string.IsNullOrEmpty(flag) || !PrintItemDictMap.ElementDrawerDict.ContainsKey(flag.ToLower()))
                                            {
                                                tb_pro.ItemBelowTable.Remove(jp);
                                                continue;
                                            }

                                            // Unlike the header, footer and fixed items, these
                                            // elements get no logo or task page values in their
                                            // PageEntity.
                                            GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[flag.ToLower()], e.Graphics, jp, new PageEntity()
                                            {
                                                Key = requestId + "-" + _documentId,
                                                IsPrintLight = 1,
                                                CurrentPage = il,
                                                PageCount = pageSize,
                                                PageWidth = documentWidth,
                                                PageHeight = documentHeight,
                                                OffsetX = x_offset,
                                                OffsetY = y_offset,
                                                WaterOpacity = WaterOpacity
                                            });
                                        }
                                        catch(Exception ex)
                                        {
                                            // A failed element is logged and still removed below,
                                            // so each related element is attempted exactly once.
                                            logger.Error(string.Format("Document page[{0}] table related item render error:{1} {2}{3}{4}", printTaskCurrentPage, ex.GetType(), ex.Message, Environment.NewLine, jp));

                                        }

                                        //删除关联元素
                                        tb_pro.ItemBelowTable.Remove(jp);

                                    }
                                    

                                }

                            }
                            catch (Exception ex)
                            {
                                // The table's Html is logged so the failing table can be
                                // identified.
                                logger.Error(string.Format("Document page[{0}] table print error:{1} {2} {3}{4}", printTaskCurrentPage,ex.GetType(), ex.Message, Environment.NewLine, listTablePlus[i].Table.Html));
                                // A table that fails to draw is given up, so the pages end.
                                listTablePlus[i].Table.IsNext = false;
                                listTablePlus[i].ItemBelowTable.Clear();
                            }
                        }

                        //由于表格打印原因把已经打印完的表格清掉
                        listTablePlus.RemoveAll(t => t.Table.IsNext == false && (t.ItemBelowTable==null || t.ItemBelowTable.Count==0));
                        
                    }


                    //在缩放后渲染
                    foreach (JObject jk in FixRenderItemList)
                    {

                        // Fixed items are redrawn on every continuation page. Unknown types are
                        // skipped, and a failure affects only that item.
                        try
                        {
                            string flag = jk["type"].ToString();
                            if (PrintItemDictMap.ElementDrawerDict.ContainsKey(flag.ToLower()))
                            {
                                GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict[flag.ToLower()], e.Graphics, jk, new PageEntity()
                                {
                                    Key = requestId + "-" + _documentId,
                                    IsPrintLight = 1,
                                    CurrentPage = il,
                                    PageCount = pageSize,
                                    PageWidth = documentWidth,
                                    PageHeight = documentHeight,
                                    OffsetX = x_offset,
                                    OffsetY = y_offset,
                                    WaterOpacity = WaterOpacity,
                                    logoTop = logoTop,
                                    logoBottom = logoBottom,
                                    CurrentTaskPageCount = printTaskPageSize,
                                    CurrentTaskPageScript = printTaskCurrentPage
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(string.Format("Document page[{0}] fix item print error:{1} {2} {3}{4}", printTaskCurrentPage, ex.GetType(), ex.Message, Environment.NewLine, jk));
                            
                        }
                        
                    }

                    if (listJtable.Count > 0)
                    {
                        // fix_y stays 0 when there is no page header, so the height without a
                        // footer becomes documentHeight - 20.
                        float fix_y = 0;
                        for (int i = 0; i < listJtable.Count; i++)
                        {
                            // A null entry stops the pass for this page; nulls are removed after
                            // the loop.
                            if (listJtable[i] == null)
                            {
                                break;
                            }

                            // Each page places the jtable right below the page header, or at 20
                            // when there is no header.
                            if (PageHeader != null)
                            {
                                listJtable[i]["top"] = PageHeader.height;
                                fix_y = Convert.ToSingle(PageHeader.height);
                            }
                            else
                            {
                                listJtable[i]["top"] = 20;
                            }

                            // The height runs to the footer's top; e.g. a header height of 60 and
                            // a footer top of 1000 give top 60 and height 940. Without a footer it
                            // is documentHeight - 20 - fix_y; e.g. 1123 - 20 - 60 = 1043.
                            if (PageFooter != null)
                            {
                                listJtable[i]["height"] = Convert.ToSingle(PageFooter.top) - Convert.ToSingle(listJtable[i]["top"]);
                            }
                            else
                            {
                                listJtable[i]["height"] = documentHeight - 20 - fix_y;
                            }

                            // The jtable drawer is fetched directly by key, so it must be
                            // registered. The object it returns replaces the entry and is drawn on
                            // the next page.
                            JObject jot = GraphicsElementLocator.ExecuteRenderGraphicsElement(PrintItemDictMap.ElementDrawerDict["jtable"], e.Graphics, listJtable[i], new PageEntity()
                            {
                                Key = requestId + "-" + _documentId,
                                IsPrintLight = 1,
                                CurrentPage = il,
                                PageCount = pageSize,
                                PageWidth = documentWidth,
                                PageHeight = documentHeight,
                                OffsetX = x_offset,
                                OffsetY = y_offset,
                                WaterOpacity = WaterOpacity,
                                logoTop = logoTop,
                                logoBottom = logoBottom,
                                CurrentTaskPageCount = printTaskPageSize,
                                CurrentTaskPageScript = printTaskCurrentPage
                            });




                            // A null result marks the jtable finished, and RemoveAll below drops
                            // it.
                            if (jot != null)
                            {
                                listJtable[i] = jot;
                            }
                            else
                            {
                                listJtable[i] = null;
                            }
                            
                        }

                        listJtable.RemoveAll(x => x == null);

                    }
                    



                }
                
                

            }
            catch (Exception ex)
            {
                //先关页否则页数停住
                //错误原因e.HasMorePages = true;未关闭永远无法退出打印

                logger.Error("==Render error=="+Environment.NewLine + requestId + "-" +_documentId+Environment.NewLine+ ex.Message);

                
                e.HasMorePages = false;
                
                // The original exception is kept as the inner exception of the PrintException, so
                // this code is never reached after a render failure.
                throw new PrintException("JDE2000000", ex);            
            }

            // The job keeps going while il is below pageSize. Past that point, pageFilter "1"
            // keeps it going while any table or jtable still has rows, and any other filter stops
            // it.
            if (il < pageSize)
            {                
            }
            else
            {
                if (pageFilter == "1")
                {
                    //如果表格存在且表格的显示值为每页都显示且表格未渲染完,那么应该继续打印,否则会有内容丢失
                    if (listTablePlus.Count > 0 || listJtable.Count>0)
                    {
                       
                    }
                    else
                    {
                        e.HasMorePages = false;
                    }
                }
                else
                {
                    e.HasMorePages = false;
                }
            }

        }
    }
}
