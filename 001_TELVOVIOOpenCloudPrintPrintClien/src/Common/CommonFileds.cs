/*
 * Holds the shared names and settings used by print jobs. These are JSON key names read from print
 * task data, a page step for pull-mode requests, a cache key prefix, a database connection string,
 * status labels, a list of command names, terminal setting keys and a template domain setting.
 * Static fields are set once, when the class is first used, so DB_PATH and TEMPLATE_DOMAIN_BASE
 * keep the values they read at that moment.
 */
using TELVOVIO.OpenCloudPrint.Common;
using System;
using System.Configuration;
using System.IO;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    class CommonFileds
    {
        #region 打印任务信息字段定义
        public static readonly string PRINTERS = "printers";
        public static readonly string PRINT_TYPE = "printType";
        public static readonly string PRINT_DATA = "printData";
        public static readonly string IS_USE_CATCH = "isUseCatch";
        public static readonly string ORDERS = "orderNos";
        public static readonly string CALL_URL = "callDataUrl";
        public static readonly string CALL_BACK_URL = "callBackUrl";
        public static readonly string ORIGNAL_DATA = "originalData";
        public static readonly string ORDER_TEMPLATE = "orderTemplate";
        public static readonly string COOKIES = "cookies";
        public static readonly string PRINT_NAME = "printName";
        /// <summary>
        /// Orders a pull-mode request asks for (PrintHandler).
        /// </summary>
        public static readonly int PAGE_STEP = 10;
        public static readonly string PRECACHKEY = "NEXT_";
        /// <summary>
        /// Points at a file named "data" inside the resources folder. The folder path is read only
        /// once, during static initialization.
        /// </summary>
        public static readonly string DB_PATH = ("Data Source = " + Path.Combine(AppManagementInfo.GetResourcesDir, "data") + (";Version=3"));
        /// <summary>
        /// The labels are looked up by index 0 to 3; any other index throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static readonly string[] PRINT_STATUS = { "初始", "进行中", "完成", "失败" };
        public static readonly string[] NOPRINT_ORDERS = { "GET_Printers", "GET_Version", "SET_DefaultPrinter", "GET_CPUSerialNum" };
        #endregion
        //显示打印状态的 0不显示价格 1显示
        public static short print_flag = 0;


        #region 终端信息
        /// <summary>
        /// Unlike the fields above, these are not readonly, so any code can reassign them at
        /// runtime.
        /// </summary>
        public static string Version = "version";
        public static string Log = "log";
        public static string Port = "port";
        public static string Job = "job";
        public static string IsUseCatch = "isUseCatch";
        public static string ConType = "conType";
        public static string Language = "lang";
        #endregion

        public static readonly string TEMPLATE_DOMAIN_BASE = ConfigurationManager.AppSettings["TEMPLATE_DOMAIN_BASE"];
    }
}
