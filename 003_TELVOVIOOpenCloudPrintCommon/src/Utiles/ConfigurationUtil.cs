/*
 * Reads app settings once, when the class is first touched, into static string fields, so later
 * edits to the config file do not reach these fields. A missing key leaves its field null. The
 * exception is TemplateCacheTimestamp, which falls back to "600" when the setting is absent or
 * empty. Numeric and flag settings stay strings, so callers must parse them.
 */
using System.Configuration;

namespace TELVOVIO.OpenCloudPrint.Common.Utiles
{
    public class ConfigurationUtil
    {
        public static string GetTemplateContentCodeURL = ConfigurationManager.AppSettings["GetTemplateContentCodeURL"];
        /// <summary>
        /// 是否开启智能日志
        /// </summary>
        public static string EnableSmartlog = ConfigurationManager.AppSettings["EnableSmartlog"];
        static public string PrintLogUrl = ConfigurationManager.AppSettings["PrintLogGatewayBaseUrl"];
        static public string ServiceDomain = ConfigurationManager.AppSettings["ServiceDomain"];

        static public string printDocumentsLimit = ConfigurationManager.AppSettings["printDocumentsLimit"];
        static public string heartbeatInterval = ConfigurationManager.AppSettings["heartbeatInterval"];
        static public  string IsReplaceDomainName = ConfigurationManager.AppSettings["IsReplaceDomainName"];

        static public string TEMPLATE_DOMAIN_BASE = ConfigurationManager.AppSettings["TEMPLATE_DOMAIN_BASE"]?.ToString();
        //模板缓存的时间戳
        static public string TemplateCacheTimestamp = string.IsNullOrEmpty(ConfigurationManager.AppSettings["TemplateCacheTimestamp"]?.ToString()) ? "600" : ConfigurationManager.AppSettings["TemplateCacheTimestamp"];
    }
}
