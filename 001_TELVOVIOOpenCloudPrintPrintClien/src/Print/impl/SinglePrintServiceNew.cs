/*
 * Draws a document page by page for a print job. The first PrintPage call draws the full template
 * through excutePrintData. Later calls draw the next slice of each pending TablePlus at that
 * table's own position and height, put the header rows back so they repeat, and drop finished
 * tables. The job stops when tab is null or has no next page, or after any failure. getFlag maps
 * the page position to a code from 0 to 3.
 */
using TELVOVIO.OpenCloudPrint.PrintClient.Print.impl;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd.Entity;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.impl
{
    /// <summary>
    /// 渲染一张
    /// </summary>
    internal class SinglePrintServiceNew : BasePrintService
    {
        /// <summary>
        /// Path.Combine returns its second argument when that argument is rooted, so the doubled
        /// combine still resolves to Config\log4net.config under the base directory.
        /// </summary>
        private static TELVOVIO.OpenCloudPrint.Interfaces.ILogFactory log4NetFactory  = 
            new TELVOVIO.OpenCloudPrint.Logging.Log4Net.Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config")), AppDescriptor.AppName); 
       
        private static TELVOVIO.OpenCloudPrint.Interfaces.ILog logger = log4NetFactory.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType); 

        public override void docToPrint_PrintPage(object sender, PrintPageEventArgs e)
        {
            e.HasMorePages = true;
            try
            {
                if (il == 0)
                {
                    //执行原来的打印
                    excutePrintData(e.Graphics, 1);
                }
                else
                {                    
                    if (listTablePlus.Count > 0)
                    {
                        for (int i = 0; i < listTablePlus.Count; i++)
                        {
                            TablePlusPro tb_pro = listTablePlus[i];

                            TablePlus tpp = tb_pro.Table;

                            // Thead is read without a null check. A table without a head throws
                            // here, and the catch turns that into the end of the job.
                            List<Tr> h_rows = tpp.Thead.Rows;
                            
                            printTablePlus.pintTableData(e.Graphics, ref tpp, tb_pro.Left, tb_pro.Top, tb_pro.Width, tb_pro.Height, 0);
                           
                            // Only tables with rows left are written back; finished ones are
                            // removed right after the loop.
                            if(tpp.IsNext)
                            {
                                if (tb_pro.ShowHeader == "1" && h_rows.Count > 0)
                                {
                                    tpp.Thead.Rows= h_rows;
                                }
                                    

                                listTablePlus[i].Table = tpp;
                            }
                            
                        }
                        listTablePlus.RemoveAll(t => t.Table.IsNext == false);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(key+"==打印异常==\n" + ex.Message);
                // Any failure ends the job. The checks below can only set HasMorePages to false,
                // so they never undo this.
                e.HasMorePages = false;
            }
            // il advances on every call, failed ones included.
            il++;
            // The job continues only while tab exists and reports more rows.
            if (tab == null)
                e.HasMorePages = false;
            else if (!tab.IsNext)
                e.HasMorePages = false;
        }


        /// <summary>
        /// 以HTML的形式重载打印
        /// </summary>
        /// <param name="ja"></param>
        /// <param name="g"></param>
        public void printHtmlPlus(JObject ja, Graphics g)
        {
        }




        public void printHtml(JObject ja, Graphics g)
        {
           
        }


        /// <summary>
        /// 判断打印页面的标识
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        public override int getFlag(int count)
        {
            // Example with perRows.Count 3 and a count other than 1: il 0 gives 0, il 1 gives 3,
            // il 2 gives 1. A count of 1 gives 2 whatever il is.
            int flag = 3;
            if (1 == count)
            {
                flag = 2;
            }
            else if (il == 0)
            {
                flag = 0;
            }
            else if (il == perRows.Count - 1)
            {
                flag = 1;
            }
            return flag;
        }
    }
}
