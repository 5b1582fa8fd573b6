/*
 * Reads app.config settings into static string fields once, when the class is first used, so later
 * edits to the file are not picked up by these fields. A missing key leaves its field null; only
 * TemplateCacheTimestamp gets a default.
 */
using System;
using System.Configuration;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    ///app.config 文件操作相关类
    /// </summary>
    public class ConfigurationUtil2
    {

        /// <summary>
        /// 根据cpb码地址
        /// </summary>
        public static String GetTemplateContentCodeURL = ConfigurationManager.AppSettings["GetTemplateContentCodeURL"];
        public static String EnableSmartlog = ConfigurationManager.AppSettings["EnableSmartlog"];
        public static String PrintLogUrl = ConfigurationManager.AppSettings["PrintLogGatewayBaseUrl"];
        public static String ServiceDomain = ConfigurationManager.AppSettings["ServiceDomain"];
        /// <summary>
        /// This limit is kept as text like the interval below, so any numeric use must parse it and
        /// handle null.
        /// </summary>
        public static String printDocumentsLimit = ConfigurationManager.AppSettings["printDocumentsLimit"];
        public static String heartbeatInterval = ConfigurationManager.AppSettings["heartbeatInterval"];
        public static String IsReplaceDomainName = ConfigurationManager.AppSettings["IsReplaceDomainName"];
        /// <summary>
        /// Calling ToString on a string gives the same value, and null stays null through ?., so
        /// this equals a plain read.
        /// </summary>
        public static string TEMPLATE_DOMAIN_BASE = ConfigurationManager.AppSettings["TEMPLATE_DOMAIN_BASE"]?.ToString();
        /// <summary>
        /// 获取cpb 缓存文件夹时间
        /// </summary>
        public static string TemplateCacheTimestamp = string.IsNullOrEmpty(ConfigurationManager.AppSettings["TemplateCacheTimestamp"]?.ToString()) ? "600" : ConfigurationManager.AppSettings["TemplateCacheTimestamp"];
    }
}
