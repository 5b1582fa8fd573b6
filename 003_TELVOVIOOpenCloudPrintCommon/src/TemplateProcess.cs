using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.Model;

namespace TELVOVIO.OpenCloudPrint.Common
{
    /// <summary>
    /// Templates by code: asked of the template server (GetTemplateContentCodeURL) and kept in the
    /// local template cache, in memory and in the cache file of TemplateCacheFileProcess.
    /// </summary>
    public static class TemplateProcess
    {
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"));

        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly object SyncRoot = new object();

        private static List<TemplateCacheEntity> cacheList = TemplateCacheFileProcess.GetTemplateLocalCacheList();

        /// <summary>
        /// True ("realtime"): every template is asked of the server, and the cache serves only when
        /// the server fails. False ("latest", the default): a cached template younger than
        /// TemplateCacheTimestamp seconds is used without asking.
        /// </summary>
        public static bool Realtime { get; set; }

        /// <summary>
        /// Reloads the cache list from the local cache file.
        /// </summary>
        public static void InitialCacheList()
        {
            lock (SyncRoot)
            {
                cacheList = TemplateCacheFileProcess.GetTemplateLocalCacheList();
            }
        }

        /// <summary>
        /// Empties the template cache, in memory and on disk.
        /// </summary>
        public static void ClearCache()
        {
            lock (SyncRoot)
            {
                cacheList = new List<TemplateCacheEntity>();
                File.Delete(AppManagementInfo.GetResourceTemplateCacheFile);
            }
        }

        public static void GetTemplateContentByCode(string templateCode, string templateVersion, ref string templateContent, ref string customTemplateContent)
        {
            templateVersion = templateVersion ?? string.Empty;
            TemplateCacheEntity cached;
            lock (SyncRoot)
            {
                cached = cacheList.FirstOrDefault(t => t.templateCode == templateCode && t.templateVersion == templateVersion);
            }
            long now = DateTimeOffset.Now.ToUnixTimeSeconds();
            if (cached == null || Realtime || now - cached.cacheTime >= Convert.ToInt64(ConfigurationUtil.TemplateCacheTimestamp))
            {
                try
                {
                    cached = Download(templateCode, templateVersion, now);
                }
                catch (Exception e)
                {
                    logger.Error($"Get template {templateCode} error:{e.Message}");
                    if (cached == null)
                    {
                        throw new PrintException("JDE0000800", e);
                    }
                }
            }
            if (string.IsNullOrEmpty(cached.templateContent))
            {
                throw new PrintException("JDE0000600", templateCode);
            }
            templateContent = cached.templateContent;
            customTemplateContent = cached.customTemplateContent;
        }

        /// <summary>
        /// Asks the server for the template and puts it in the cache. The answer is
        /// {code, message, data:{tempData, cusTempData}} with both templates Base64-encoded.
        /// </summary>
        private static TemplateCacheEntity Download(string templateCode, string templateVersion, long now)
        {
            string url = ConfigurationUtil.GetTemplateContentCodeURL;
            if (ConfigurationUtil.IsReplaceDomainName == "1" && !string.IsNullOrEmpty(ConfigurationUtil.TEMPLATE_DOMAIN_BASE))
            {
                url = ConfigurationUtil.TEMPLATE_DOMAIN_BASE.TrimEnd('/') + new Uri(url).PathAndQuery;
            }
            url += (url.Contains("?") ? "&" : "?") + "templateCode=" + Uri.EscapeDataString(templateCode ?? "") + "&templateVersion=" + Uri.EscapeDataString(templateVersion);
            var answer = JObject.Parse(HttpClient.GetInfoForUrl(url));
            if (answer["code"]?.ToString() != "200")
            {
                throw new PrintException($"Inner service status: {answer["code"]} {answer["message"]}");
            }
            string custom = answer["data"]?["cusTempData"]?.ToString();
            var entity = new TemplateCacheEntity
            {
                templateCode = templateCode,
                templateVersion = templateVersion,
                templateContent = Base64Utile.base64enorde(answer["data"]?["tempData"]?.ToString() ?? "", false),
                customTemplateContent = string.IsNullOrEmpty(custom) ? custom : Base64Utile.base64enorde(custom, false),
                cacheTime = now
            };
            lock (SyncRoot)
            {
                cacheList.RemoveAll(t => t.templateCode == templateCode && t.templateVersion == templateVersion);
                cacheList.Add(entity);
                TemplateCacheFileProcess.WriteCacheFile(cacheList);
            }
            return entity;
        }
    }
}
