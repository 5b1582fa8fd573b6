/*
 * Sends incoming print requests, given as JSON, to the matching print path. Dispatch2 parses the
 * message and reads its print type, defaulting to "-1". Dispatch then checks that any requested
 * printer is in the cached local printer list and stores it in the cache, before switching on the
 * type to RF, pull, push or preview handlers. Exceptions from inside the switch are logged and not
 * rethrown; types "6", "7" and any unmatched value do nothing after the printer check.
 */
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.impl;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Windows.Forms;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print
{
    class PrintDispatcher
    {
        private readonly object Locker = new object();
        private static ILogFactory log4NetFactory = new Log4NetFactory(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), AppDescriptor.AppName);
        private static ILog logger = log4NetFactory.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 处理打印事件
        /// </summary>
        /// <param name="message"></param>
        public void Dispatch2(object message)
        {
            // The message must be a JSON object: other JSON makes the JObject cast throw, and this
            // happens outside any try block.
            JObject dataJObject = (JObject)JsonConvert.DeserializeObject(message.ToString());
            //获取打印类型
            String type = "-1";
            // A missing type field leaves "-1", which matches no case, so only the printer check
            // runs.
            if (dataJObject.ContainsKey(CommonFileds.PRINT_TYPE))
            {
                type = dataJObject[CommonFileds.PRINT_TYPE].ToString();
            }
            Dispatch(type, dataJObject);
        }

        public void Dispatch(String type, JObject oj)
        {
            // A missing or empty printer name skips the check and leaves the cached printer
            // unchanged.
            String print_name = oj.ContainsKey(CommonFileds.PRINT_NAME) ? oj[CommonFileds.PRINT_NAME].ToString() : "";
            if (!string.IsNullOrEmpty(print_name))
            {
                String printers = CachUtile.GetDic(TELVOVIO.OpenCloudPrint.PrintClient.Common.CommonFileds.PRINTERS);
                // The cached printers are one comma-separated string, and the name must match an
                // entry exactly; an unknown printer shows a message box and stops the request
                // before any handler runs.
                if (!printers.Split(',').Contains(print_name))
                {
                    MessageBox.Show("打印机【" + print_name + "】在本地不存", "提示");
                    return;
                }

                // Stores the checked printer name in the cache for the print paths that run after
                // this.
                CachUtile.Add(CommonFileds.PRINT_NAME, print_name);
            }
            try
            {
                switch (type)
                {
                    case "1001":
                        this.RfPrinter(oj);
                        break;
                    //拉取服务器上的数据
                    case "0":
                        this.BatchPullNoMerge(oj);
                        break;
                    case "1":
                        this.BatchPullMerge(oj);
                        break;
                    //批次推送后台数据，后台打印
                    case "2":
                        this.BatchPush(oj);
                        break;
                    //多线程推送后台数据，在本地打印
                    case "3":
                        this.SinglePush(oj);
                        break;
                    case "4":
                        this.SinglePushPlus(oj);
                        break;
                    //预览
                    case "5":
                        Preview(oj);
                        break;
                    //打印面单
                    case "6":

                        break;
                    //打印机控制
                    case "7":

                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Error("分发打印异常\n" + ex);
            }
        }

        /// <summary>
        /// RF打印
        /// </summary>
        /// <param name="oj"></param>
        public void RfPrinter(JObject oj)
        {
            // Only the first element of the print data array is printed; an empty or missing array
            // throws, and Dispatch logs the exception.
            JArray array = (JArray)oj[CommonFileds.PRINT_DATA];
            JObject o = (JObject)array[0];
            RfPrint.doPrintRF(o);
        }
        //拉取数据模式 不合并
        public void BatchPullNoMerge(JObject oj)
        {
            // Missing cookies are logged; the cache flag must be present.
            if (string.IsNullOrEmpty(oj[CommonFileds.COOKIES]?.ToString()))
            {
                logger.Info("拉取数据模式，cookies不能为空");
            }
            else
            {
                String isUseCatch = oj[TELVOVIO.OpenCloudPrint.PrintClient.Common.CommonFileds.IS_USE_CATCH].ToString();

                // Mode 0 is passed with an empty template type, unlike the merge path, which
                // passes mode 1 and tempType.
                PrintHandler ph = new PrintHandler(oj.ToString(), 0, "");
                //是否使用缓存
                if ("1" == isUseCatch)
                {
                    // With the cache flag "1", background data fetching is started before
                    // StartPrint, so it runs while printing begins.
                    ph.OpenThreadGetData();
                }
                ph.StartPrint();
            }
        }
        //拉取数据模式 合并
        public void BatchPullMerge(JObject oj)
        {
            if (string.IsNullOrEmpty(oj[CommonFileds.COOKIES]?.ToString()))
            {
                logger.Info("拉取数据模式，cookies不能为空");
            }
            else
            {
                String isUseCatch = oj[TELVOVIO.OpenCloudPrint.PrintClient.Common.CommonFileds.IS_USE_CATCH].ToString();
                String tempType = "1";
                // The tempType key must be present: an empty value falls back to "1", while a
                // missing key throws and Dispatch logs the exception.
                if (string.IsNullOrEmpty(oj["tempType"].ToString()))
                {
                    logger.Info("拉取数据模式，模版类型为空，默认为运单拉取（1）");
                }
                else
                {
                    tempType = oj["tempType"].ToString();
                }
                PrintHandler ph = new PrintHandler(oj.ToString(), 1, tempType);
                //是否使用缓存
                if ("1" == isUseCatch)
                {
                    ph.OpenThreadGetData();
                }
                ph.StartPrint();
            }
        }

        public void BatchPush(JObject oj)
        {
            JArray array = (JArray)oj[CommonFileds.PRINT_DATA];
            // The key is optional and defaults to an empty string; each push handler receives it
            // together with the whole print data array.
            String key = oj.ContainsKey("key") ? oj["key"].ToString() : "";
            //批次推送打印
            MultiPrintServiceNew multiPrintService = new MultiPrintServiceNew();
            multiPrintService.StartPrint(key, array);
        }

        public void SinglePush(JObject oj)
        {
            JArray array = (JArray)oj[CommonFileds.PRINT_DATA];
            String key = oj.ContainsKey("key") ? oj["key"].ToString() : "";
            SinglePrintTableImageNew singlePrintTableImage = new SinglePrintTableImageNew();
            singlePrintTableImage.StartPrint(key, array);
        }


        public void SinglePushPlus(JObject oj)
        {
            JArray array = (JArray)oj[CommonFileds.PRINT_DATA];
            String key = oj.ContainsKey("key") ? oj["key"].ToString() : "";
            //单线程推送后台打印
            SinglePrintServiceNew singlePrintService = new SinglePrintServiceNew();
            singlePrintService.StartPrint(key, array);
        }

        public void Preview(JObject oj)
        {
            // Preview passes only the print data array to PrintPreView; the key and other request
            // fields are not used.
            JArray array = (JArray)oj[CommonFileds.PRINT_DATA];

            PrintPreView pv = new PrintPreView();
            pv.StartView(array);
        }
    }
}
