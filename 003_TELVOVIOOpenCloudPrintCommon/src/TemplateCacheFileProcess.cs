/*
 * Reads and writes the template cache file as a JSON array of TemplateCacheEntity, passed through
 * Base64Utile.base64enorde with true on write and false on read. One static reader-writer lock
 * lets reads overlap while a write runs alone. The lock covers only callers within this process.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TELVOVIO.OpenCloudPrint.Common;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Model;
using System.Reflection;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;

namespace TELVOVIO.OpenCloudPrint.Common
{
    public class TemplateCacheFileProcess
    {
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"));

        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Resolved once when the class loads, and reading that property creates the templates
        /// folder.
        /// </summary>
        private static string CacheFilePath = Common.AppManagementInfo.GetResourceTemplateCacheFile;

        private static ReaderWriterLockSlim readerWriterLockSlim = new ReaderWriterLockSlim();


        /// <summary>
        /// Returns an empty list when the file is empty or cannot be read or parsed; such errors
        /// are logged, not thrown.
        /// </summary>
        public static List<TemplateCacheEntity> GetTemplateLocalCacheList()
        {
            List<TemplateCacheEntity> templateCacheList = new List<TemplateCacheEntity>();
            TemplateCacheFileProcess.readerWriterLockSlim.EnterReadLock();
            try
            {
                var cacheContent = FileHelper.GetContentByPath(CacheFilePath);
                if (!string.IsNullOrEmpty(cacheContent))
                {
                    templateCacheList = JArray.Parse(Base64Utile.base64enorde(cacheContent, false)).ToObject<List<TemplateCacheEntity>>();
                }

            }
            catch (Exception e)
            {
                logger.Error("Read local cache file error:" + e.Message);
            }
            finally
            {
                readerWriterLockSlim.ExitReadLock();
            }

            return templateCacheList;
        }

        public static void WriteCacheFile(List<TemplateCacheEntity> templateCacheList)
        {
            // A null or empty list is never written, so the existing cache file stays as it is.
            if (templateCacheList != null && templateCacheList.Count > 0)
            {
                try
                {
                    readerWriterLockSlim.EnterWriteLock();
                    var templateCacheJson = JsonConvert.SerializeObject(templateCacheList);
                    FileHelper.ReWriteFileContent(CacheFilePath, Base64Utile.base64enorde(templateCacheJson, true));
                }
                catch (Exception ex)
                {
                    logger.Error("Persist cached data error:" + ex.Message + " ");
                }
                finally
                {
                    readerWriterLockSlim.ExitWriteLock();
                }
            }
        }

    }



}
