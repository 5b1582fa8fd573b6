using System.Linq;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.Common;
using TELVOVIO.OpenCloudPrint.Common.Utiles;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common.Utiles
{
    /// <summary>
    /// The common commands of version-3 telegrams; each fills the detail of the reply, whose code
    /// and message the handler has set.
    /// </summary>
    public class CommonServiceImpl
    {
        public CommonServiceImpl(PrintResultEntity pre)
        {
            Pre = pre;
        }

        public PrintResultEntity Pre { get; private set; }

        /// <summary>
        /// get_printers: the installed printers and the default one.
        /// </summary>
        public void GetPrinters()
        {
            Pre.detail = new JObject
            {
                ["printers"] = new JArray(PrintNames.GetLocalPrinter().Cast<object>().ToArray()),
                ["defaultPrinter"] = PrintNames.DefaultPrinter
            };
        }

        /// <summary>
        /// get_version: the Version setting.
        /// </summary>
        public void GetAppVersion()
        {
            Pre.detail = new JObject { ["version"] = AppManagementInfo.GetAppVersion };
        }

        /// <summary>
        /// get_uuid: the client's UUID on this machine.
        /// </summary>
        public void GetUUID()
        {
            Pre.detail = new JObject { ["uuid"] = AppManagementInfo.GetUUID() };
        }

        /// <summary>
        /// get_cpuserialnum: the serial number of this machine's processor.
        /// </summary>
        public void GetUniqeSerialNum()
        {
            Pre.detail = new JObject { ["cpuSerialNum"] = AppManagementInfo.GetCpuSerialNum() };
        }

        /// <summary>
        /// clear_cache: empties the template cache, in memory and on disk, and the templates and
        /// images kept in the memory cache.
        /// </summary>
        public void ClearCache()
        {
            TemplateProcess.ClearCache();
            foreach (var item in CachUtile.GetAll().Where(c => c.Key.Contains("template_") || c.Key.Contains("img_")))
            {
                CachUtile.Delete(item.Key);
            }
        }

        /// <summary>
        /// set_cache_realtime: every template is asked of the template server; the cache serves only
        /// when the server fails.
        /// </summary>
        public void SetCacheRealtime()
        {
            TemplateProcess.Realtime = true;
        }

        /// <summary>
        /// set_cache_latest: a cached template is used while it is younger than
        /// TemplateCacheTimestamp seconds.
        /// </summary>
        public void SetCacheLatest()
        {
            TemplateProcess.Realtime = false;
        }
    }
}
