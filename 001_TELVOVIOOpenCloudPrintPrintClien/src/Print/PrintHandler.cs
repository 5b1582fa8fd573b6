using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print
{
    /// <summary>
    /// Pull mode (print types "0" and "1"): the print data of the telegram's orders (orderNos) are
    /// fetched from callDataUrl with the web page's cookies, PAGE_STEP orders a request. The answer
    /// is a JSON array: the pages, or with merge each order's data, which fill the ${name} fields
    /// of orderTemplate. Each answer is printed as a job by MultiPrintService, which reports the
    /// job's status to callBackUrl.
    /// </summary>
    class PrintHandler
    {
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), AppDescriptor.AppName);
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly JObject telegram;
        private readonly int mergeMode;
        private readonly string tempType;
        private BlockingCollection<JArray> fetched;

        /// <summary>
        /// mergeMode 1 merges the data with the template; tempType, the kind of template ("1"
        /// waybill), goes with the request.
        /// </summary>
        public PrintHandler(string telegram, int mergeMode, string tempType)
        {
            this.telegram = JObject.Parse(telegram);
            this.mergeMode = mergeMode;
            this.tempType = tempType;
        }

        /// <summary>
        /// Fetches every request's data on a thread of its own, for StartPrint to print as each
        /// arrives.
        /// </summary>
        public void OpenThreadGetData()
        {
            fetched = new BlockingCollection<JArray>();
            new Thread(() =>
            {
                try
                {
                    foreach (var orders in Batches())
                    {
                        fetched.Add(GetData(orders));
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("拉取数据异常\n" + ex);
                }
                finally
                {
                    fetched.CompleteAdding();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Prints the data of each request, fetched here unless OpenThreadGetData fetches them.
        /// </summary>
        public void StartPrint()
        {
            CachUtile.Add(CommonFileds.CALL_BACK_URL, telegram[CommonFileds.CALL_BACK_URL]?.ToString() ?? "");
            CachUtile.Add(CommonFileds.COOKIES, telegram[CommonFileds.COOKIES].ToString());
            string key = telegram["key"]?.ToString() ?? "";
            var answers = fetched != null ? fetched.GetConsumingEnumerable() : Batches().Select(GetData);
            foreach (var data in answers)
            {
                var pages = data;
                if (mergeMode == 1)
                {
                    var template = JObject.Parse(telegram[CommonFileds.ORDER_TEMPLATE].ToString());
                    pages = new JArray(data.Select(order => Merge(template, (JObject)order)));
                }
                new MultiPrintService().StartPrint(key, pages.ToString());
            }
        }

        /// <summary>
        /// The order numbers, PAGE_STEP a request, comma-separated.
        /// </summary>
        private IEnumerable<string> Batches()
        {
            var orders = telegram[CommonFileds.ORDERS].ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < orders.Length; i += CommonFileds.PAGE_STEP)
            {
                yield return string.Join(",", orders.Skip(i).Take(CommonFileds.PAGE_STEP));
            }
        }

        /// <summary>
        /// GET callDataUrl?orderNos=...&amp;tempType=... with the cookies.
        /// </summary>
        private JArray GetData(string orders)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.Cookie] = telegram[CommonFileds.COOKIES].ToString();
                string url = telegram[CommonFileds.CALL_URL] + "?" + CommonFileds.ORDERS + "=" + Uri.EscapeDataString(orders) + "&tempType=" + Uri.EscapeDataString(tempType);
                return JArray.Parse(client.DownloadString(url));
            }
        }

        /// <summary>
        /// The template with each ${name} in its texts replaced by the order's value of name; names
        /// the order lacks stay.
        /// </summary>
        private static JObject Merge(JObject template, JObject order)
        {
            var page = (JObject)template.DeepClone();
            foreach (var text in page.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList())
            {
                text.Value = Regex.Replace((string)text.Value, @"\$\{(\w+)\}", m => order[m.Groups[1].Value]?.ToString() ?? m.Value);
            }
            return page;
        }
    }
}
