/*
 * Fetches and caches print templates. A file named mappings in the template resource folder links
 * cache keys to stored template file names, and the constructor loads it. Template text is fetched
 * by code through TemplateProcess, or from a URL whose JSON response holds a master template and
 * an optional custom template. Fetched content is written to a named file, recorded in the
 * mapping, and put in the memory cache under "template_" plus the key for 600 units. Stored files
 * are written through base64enorde with true and read back with false.
 */
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.exception;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TELVOVIO.OpenCloudPrint.Common;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.handlers
{
    public class PrintTemplateHandler
    {
        /// <summary>
        /// Maps each cache key to a stored file name. It is filled from the mappings file and
        /// extended when new content is saved.
        /// </summary>
        private Dictionary<string, string> maplist;

        private static ILogFactory log4NetFactory = new TELVOVIO.OpenCloudPrint.Logging.Log4Net.Log4NetFactory(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), AppDescriptor.AppName);

        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string masterTemplateContent = string.Empty;
        private string customTemplateContent = string.Empty;

        public PrintTemplateHandler()
        {
            this.maplist = GetTemplateFilesMapping();
        }

        public string GetMasterTemplateContent
        {
            get { return masterTemplateContent; }
        }
        public string GetCustomTemplateContent
        {
            get { return customTemplateContent; }
        }

        /// <summary>
        /// An empty code is rejected with JDE0000002. Otherwise TemplateProcess fills both content
        /// fields through ref, and the getters return them afterwards.
        /// </summary>
        public void RequestTemplateContentByCode(string templateCode, string templateVersion)
        {
            if (string.IsNullOrEmpty(templateCode))
            {
                throw new PrintException("JDE0000002", "templateCode");
            }
            TemplateProcess.GetTemplateContentByCode(templateCode, templateVersion, ref masterTemplateContent, ref customTemplateContent);
        }

        private string GetTemplateContentFromLocal(string mapKey)
        {
            var res = "";
            // A key that is not in the mapping returns an empty string. A found file that reads as
            // empty is returned but not cached.
            if (maplist.ContainsKey(mapKey))
            {
                var key = maplist[mapKey];
                res = Base64Utile.base64enorde(GetTemplateText(key), false);
                if (!string.IsNullOrEmpty(res))
                {
                    CachUtile.Add($"template_{mapKey}", res, 600);
                }
            }
            return res;
        }
        private string GetTemplateText(string filename)
        {
            var res = string.Empty;
            if (!string.IsNullOrEmpty(filename))
            {
                try
                {
                    // A read failure is logged and gives an empty string instead of throwing.
                    res = File.ReadAllText(AppManagementInfo.GetResourceTemplate + filename);
                }
                catch (Exception er)
                {
                    logger.Error($"Get local templdate [{filename}] error:{Environment.NewLine}{er.Message}");
                }
            }
            return res;
        }
        private string GetMemoryCache(string key)
        {
            return CachUtile.GetValue($"template_{key}");
        }

        private void HttpRequestTemplateContentByCode(string templateUrl)
        {
            try
            {
                var tempstr = HttpClient.GetInfoForUrl(templateUrl);
                var ret = JObject.Parse(tempstr);
                // Only a response code of "200" is accepted. data.tempData is required, while a
                // missing cusTempData passes null to the conversion.
                var status = ret["code"].ToString();
                if (status == "200")
                {
                    var d = (JObject)ret["data"];
                    masterTemplateContent = Base64Utile.base64enorde(d["tempData"].ToString(), false);
                    customTemplateContent = Base64Utile.base64enorde(d["cusTempData"]?.ToString(), false);
                }
                else
                {
                    logger.Info($"{status}:{ret["message"]}");
                    // This throw is inside the try, so the catch below wraps it as JDE0000800 as
                    // well.
                    throw new PrintException($"Inner service status: {status} {ret["message"]}");
                }
                // The custom template is cached, under the URL plus "_custom", only when a master
                // template was also received.
                if (!string.IsNullOrEmpty(masterTemplateContent))
                {
                    RebuildTemplateCache(templateUrl, masterTemplateContent);
                    if (!string.IsNullOrEmpty(customTemplateContent))
                    {
                        RebuildTemplateCache(templateUrl + "_custom", customTemplateContent);
                    }
                }
            }
            catch (Exception er)
            {
                logger.Error($"Get template error:{er.Message}");
                throw new PrintException("JDE0000800", er);
            }
        }

        private Dictionary<string, string> GetTemplateFilesMapping()
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            string templatepath = AppManagementInfo.GetResourceTemplate;
            if (!Directory.Exists(templatepath))
            {
                Directory.CreateDirectory(templatepath);
            }

            // Line breaks are removed before conversion, and the result is split into key,value
            // pairs on ';' and ','. Entries with fewer than two parts are skipped, and the first
            // value for a key wins: "a,f1;b;a,f2" yields only a mapped to f1.
            templatepath += "mappings";
            if (File.Exists(templatepath))
            {
                string mapdata = File.ReadAllText(templatepath);
                mapdata = Base64Utile.base64enorde(mapdata.Replace("\n", ""), false);
                string[] mapList = mapdata.Split(';');
                foreach (string map in mapList)
                {
                    string[] maparr = map.Split(',');
                    if (maparr.Length < 2)
                    {
                        continue;
                    }
                    if (!dic.ContainsKey(maparr[0]))
                    {
                        dic.Add(maparr[0], maparr[1]);
                    }
                }
            }
            return dic;
        }

        private void RebuildTemplateCache(string cacheKey, string content)
        {
            // The file is written before the memory cache is refreshed. File errors are swallowed
            // inside that call, so the memory cache is updated either way.
            UpdateLocalTemplatecontentCacheFile(cacheKey, content);
            CachUtile.Add($"template_{cacheKey}", content, 600);
        }

        private void UpdateLocalTemplatecontentCacheFile(string tempCacheStr, string templateContent)
        {
            try
            {
                if (maplist.ContainsKey(tempCacheStr))
                {
                    WriteTemplateText(maplist[tempCacheStr], templateContent);
                }
                else
                {
                    // A new key gets a file name made of the 32-digit hex GUID followed by the
                    // current Unix time in milliseconds, and the mapping file is rewritten to
                    // include it.
                    string textName = $"{Guid.NewGuid().ToString("N")}{DateTimeOffset.Now.ToUnixTimeMilliseconds()}";
                    maplist.Add(tempCacheStr, textName);
                    WriteTemplateText(maplist[tempCacheStr], templateContent);
                    UpdateMaplistFile();
                }
            }
            catch (Exception er)
            {
                logger.Error($"ULTCF:{er.Message}");
                //不影响正常打印
            }
        }
        private void WriteTemplateText(string name, string content)
        {
            string writedir = AppManagementInfo.GetResourceTemplate + name;
            File.WriteAllText(writedir, Base64Utile.base64enorde(content, true));
        }
        private void DropTemplateTxt(string name)
        {
            string filedir = AppManagementInfo.GetResourceTemplate + name;
            File.Delete(filedir);
        }
        private void UpdateMaplistFile()
        {
            var str = string.Empty;
            foreach (var k in maplist)
            {
                // Builds "k1,v1;k2,v2;" and trims the trailing separator before writing, which
                // matches the format the loader splits.
                str += $"{k.Key},{k.Value};";
            }
            File.WriteAllText(AppManagementInfo.GetResourceTemplateMapping, Base64Utile.base64enorde(str.Trim(';'), true));
        }
    }
}
