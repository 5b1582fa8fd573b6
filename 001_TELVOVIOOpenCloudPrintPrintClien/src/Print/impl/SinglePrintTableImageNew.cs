/*
 * Draws a fixed number of pages for a print job. The first PrintPage call draws the template
 * through excutePrintData with argument 0. Later calls draw the next slice of each pending
 * TablePlus, and the job ends once pageSize calls have been made. Unlike the other page handlers
 * here, a failure does not end the job: it is passed to UpdateDB and logged. printHtml draws the
 * image from bs that matches the current page index.
 */
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Reflection;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd.Entity;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.impl
{
    /// <summary>
    /// 避免重复打印
    /// </summary>
    internal class SinglePrintTableImageNew : BasePrintService
    {
        private static TELVOVIO.OpenCloudPrint.Interfaces.ILogFactory log4NetFactory = 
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
                    excutePrintData(e.Graphics, 0);
                }
                else
                {
                    if (listTablePlus.Count > 0)
                    {
                        for (int i = 0; i < listTablePlus.Count; i++)
                        {
                            TablePlusPro tb_pro = listTablePlus[i];

                            TablePlus tpp = tb_pro.Table;

                            // Thead is read without a null check. The exception is caught below
                            // and logged, and the page count still advances.
                            List<Tr> h_rows = tpp.Thead.Rows;

                            printTablePlus.pintTableData(e.Graphics, ref tpp, tb_pro.Left, tb_pro.Top, tb_pro.Width, tb_pro.Height, 0);

                            if (tpp.IsNext)
                            {
                                if (tb_pro.ShowHeader == "1" && h_rows.Count > 0)
                                {
                                    tpp.Thead.Rows = h_rows;
                                }
                                listTablePlus[i].Table = tpp;
                            }
                        }
                        // Tables with no rows left are dropped. A table still pending when
                        // pageSize is reached is not drawn any further.
                        listTablePlus.RemoveAll(t => t.Table.IsNext == false);
                    }
                }
            }
            catch (Exception ex)
            {
                // The status "3" is passed to UpdateDB before logging, and HasMorePages is left as
                // set above.
                UpdateDB("3");
                logger.Error(key+"==打印异常==\n" + ex.Message);
            }
            il++;
            // pageSize fixes the number of pages: with pageSize 3 the calls see il 0, 1 and 2, and
            // the third call ends the job.
            if (il < pageSize)
            {
            }
            else
            {
                e.HasMorePages = false;
            }
        }

        /// <summary>
        /// 以图片的形式打印
        /// </summary>
        /// <param name="ja"></param>
        /// <param name="g"></param>
        public void printHtml(JObject ja, Graphics g)
        {
            // The coordinates go through their string form into Convert.ToInt32, so a fractional
            // value such as "12.5" throws a FormatException.
            string top = ja["top"].ToString();
            string left = ja["left"].ToString();
            string width = ja["width"].ToString();
            // The image is picked by il, so bs must hold an entry for the page being drawn.
            // DrawImage with a point draws the image at its own size.
            g.DrawImage(bs[il], Convert.ToInt32(left), Convert.ToInt32(top));
        }
    }
}
