/*
 * Resolves the application's working paths, settings and machine identity from the base directory,
 * app.config and the registry. Most path properties create their folder or empty file on each
 * access, so callers can use the result at once. GetUUID keeps a machine id in the registry and
 * mirrors it to uuid.txt in a machine-wide folder, each copy restoring the other. The app key and
 * PIN relations are a JSON array held both in the CachUtile cache under "relations" and in
 * relations.json. UpdateRelationsAppkeyAndPin writes both together, so reads can take the cache
 * first.
 */
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;

namespace TELVOVIO.OpenCloudPrint.Common
{
    public class AppManagementInfo
    {
        /// <summary>
        /// Loaded from Config\log4net.config under the base directory when the class is first used.
        /// Static initializers run in textual order and the logger below reads this field, so it
        /// must stay first.
        /// </summary>
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), "");

        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Path of the file whose SHA-256 is the app fingerprint. This is the executable in the
        /// base directory, or the ScriptFile entry under it when the Environment setting equals
        /// "uat" after lowercasing and trimming.
        /// </summary>
        public static String GetAppSignPath
        {
            get
            {
                string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JD打印组件.exe");
                if (GetEnvironmentConfig.ToLower().Trim() == "uat")
                {
                    filePath = AppDomain.CurrentDomain.BaseDirectory + "\\ScriptFile";
                }
                return filePath;
            }
        }

        /// <summary>
        /// Returns the registry id when present and rewrites uuid.txt if that differs. With no
        /// registry id, a 32-character uuid.txt value is reused, since that is the length of a Guid
        /// in "N" format. Anything else yields a fresh Guid, which is written to the file. Either
        /// way, the chosen id is then written back to the registry. On any exception the error is
        /// logged and the value read so far, possibly empty, is returned.
        /// </summary>
        public static string GetUUID()
        {
            string uuid = String.Empty;
            try
            {
                
                uuid = RegistryKeyUtile.GetUUID();
                string tmpFilePath = Path.Combine(GetAppDataTmpPath, "uuid.txt");
                string localUuid = FileHelper.GetContentByPath(tmpFilePath);
                if (!string.IsNullOrEmpty(uuid))
                {
                    if (string.IsNullOrEmpty(localUuid) || localUuid != uuid)
                    {
                        FileHelper.ReWriteFileContent(tmpFilePath, uuid);
                    }
                }
                else
                {
                    if(!string.IsNullOrEmpty(localUuid) && localUuid.Length == 32)
                    {
                        uuid = localUuid;
                    }
                    else
                    {
                        uuid = Guid.NewGuid().ToString("N");
                        FileHelper.ReWriteFileContent(tmpFilePath, uuid);
                    }
                    RegistryKeyUtile.SetUUID(uuid);
                }
            }
            catch (System.Exception e)
            {
                logger.Error("Get uuid error:" + e.Message);
            }

            return uuid;
        }

        /// <summary>
        /// The processor's serial number: the ProcessorId of WMI; where there is no WMI (Mono), 16
        /// hex digits of the SHA-256 of the machine id and the processor's description in
        /// /proc/cpuinfo.
        /// </summary>
        public static string GetCpuSerialNum()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("select ProcessorId from Win32_Processor"))
                {
                    // Only the first processor's id is used; with no rows FirstOrDefault gives
                    // null.
                    return searcher.Get().Cast<ManagementObject>().Select(m => m["ProcessorId"]?.ToString()).FirstOrDefault();
                }
            }
            catch (Exception e)
            {
                logger.Info("No WMI, processor id from /proc/cpuinfo: " + e.Message);
            }
            // The first machine-id file that exists wins; with neither, the machine name is used
            // instead.
            var machineId = new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }.Where(File.Exists).Select(File.ReadAllText).FirstOrDefault() ?? Environment.MachineName;
            var keys = new[] { "vendor_id", "cpu family", "model", "model name", "stepping", "cpu implementer", "cpu architecture", "cpu variant", "cpu part", "cpu revision", "serial" };
            // Keeps only lines whose key before the first colon is in the list. Distinct collapses
            // the identical lines repeated for each core, so the core count does not change the
            // hash.
            var cpu = File.ReadAllLines("/proc/cpuinfo").Where(l => keys.Contains(l.Split(':')[0].Trim().ToLower())).Distinct();
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(machineId.Trim() + "\n" + string.Join("\n", cpu)));
                // Only the first 8 of the 32 hash bytes are kept, giving 16 uppercase hex digits
                // once the dashes are removed.
                return BitConverter.ToString(hash, 0, 8).Replace("-", "");
            }
        }
    

        /// <summary>
        /// Tries the cache first, then relations.json, and caches file content only when it is
        /// non-empty. When the cache held a value it returned at once, so the fallback return
        /// yields only that null or empty cached value.
        /// </summary>
        public static string GetRelationsAppkeyAndPin()
        {
            string appKeyAndPinArrStr = CachUtile.GetValue("relations");

            try
            {
                if (!string.IsNullOrEmpty(appKeyAndPinArrStr))
                {
                    return appKeyAndPinArrStr;
                }
                var relationFile = GetResourceAppkeyPinRelationFilePath;
                var content = FileHelper.GetContentByPath(relationFile);
                if (!string.IsNullOrEmpty(content))
                {
                    CachUtile.Add("relations", content);
                    return content;
                }
            }
            catch (Exception e)
            {
                logger.Error("Get request PIN error " + e.Message);
            }
            return appKeyAndPinArrStr;
            
        }


        /// <summary>
        /// Keeps a JSON array of app key and PIN values that grows only while relations.json was
        /// last written under 300 seconds ago. Example: with ["a","b"], adding "c" 100 seconds
        /// after the last write gives ["a","b","c"], and 400 seconds after gives ["c"]. A value
        /// already in the list leaves everything unchanged up to 300 seconds and resets the list to
        /// that value after. A list holding only that value is never touched, and a null or empty
        /// argument does nothing.
        /// </summary>
        public static void UpdateRelationsAppkeyAndPin(string pinAppkey)
        {
            if (!string.IsNullOrEmpty(pinAppkey))
            {
                JArray resultArr = new JArray();
                string appKeyAndPinArrStr = GetRelationsAppkeyAndPin();
                if (!string.IsNullOrEmpty(appKeyAndPinArrStr))
                {
                    // Content that is not a JSON array makes JArray.Parse throw out of this
                    // method.
                    JArray appKeyArr = JArray.Parse(appKeyAndPinArrStr);
                    if(appKeyArr.Count == 1 && appKeyArr[0].ToString() == pinAppkey)
                    {
                        return;
                    }
                    var fileInfo = FileHelper.GetFileInfo(AppManagementInfo.GetResourceAppkeyPinRelationFilePath);
                    // Age of the stored list in seconds, taken from the file's last write time;
                    // every write below restarts it.
                    double liveTime = (DateTime.Now - fileInfo.LastWriteTime).TotalSeconds;
                    if (!appKeyArr.Any(k => k.ToString() == pinAppkey))
                    {
                        if(liveTime < 300)
                        {
                            appKeyArr.Add(pinAppkey);
                            resultArr = appKeyArr;
                        }
                        else
                        {
                            resultArr.Add(pinAppkey);
                        }
                        
                    }
                    else
                    {
                        if(liveTime > 300)
                        {
                            resultArr.Add(pinAppkey);
                        }
                    }
                }
                else
                {
                    resultArr.Add(pinAppkey);
                }
                // An empty result means nothing changed, so neither the cache nor the file is
                // rewritten.
                if (resultArr.Count > 0)
                {
                    // Cache and file are updated together, so GetRelationsAppkeyAndPin returns the
                    // same list from either source.
                    var tempRelationContent = JsonConvert.SerializeObject(resultArr);
                    CachUtile.Add("relations", tempRelationContent);
                    FileHelper.ReWriteFileContent(GetResourceAppkeyPinRelationFilePath, tempRelationContent);
                }
            }
        }

        /// <summary>
        /// Returns the raw text of notification.json; reading the path property creates the file
        /// when missing. On an exception the error is logged and an empty string is returned.
        /// </summary>
        public static string GetNotificationInfo()
        {
            string statusContent = "";
            try
            {
                var filePath = GetNotificationStatusFile;
                statusContent = FileHelper.GetContentByPath(filePath);
                return statusContent;
            }
            catch (Exception ex)
            {
                logger.Error("Get notification status error " + ex.Message);
            }
            return statusContent;
        }

        /// <summary>
        /// SHA-256 of the file at GetAppSignPath, 32 bytes. This is the same hash AppSignCalculator
        /// computes from the path it is given.
        /// </summary>
        public static byte[] GetFingerPrint()
        {
            byte[] data = File.ReadAllBytes(GetAppSignPath);
            SHA256Managed sha256 = new SHA256Managed();
            sha256.ComputeHash(data);
            return sha256.Hash;
        }


        /// <summary>
        /// Null when appSettings has no Version key.
        /// </summary>
        public static string GetAppVersion
        {
            get
            {
                return ConfigurationManager.AppSettings["Version"]?.ToString();
            }
        }

        /// <summary>
        /// Resources folder under the base directory, created on each access if absent; the
        /// resource paths below build on it.
        /// </summary>
        public static string GetResourcesDir
        {
            get
            {
                string saveDir = Path.Combine(GetBaseDir(), "Resources");
                if (!Directory.Exists(saveDir))
                {
                    Directory.CreateDirectory(saveDir);
                }
                return saveDir;
            }
        }



        private static string GetBaseDir()
        {
            DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            return directory.FullName;
        }


        /// <summary>
        /// These folder paths end with a backslash, so callers can append a file name directly, and
        /// each creates its folder when absent.
        /// </summary>
        public static string GetResourceImage
        {
            get
            {
                string saveDir = GetResourcesDir + "\\images\\";
                if (!Directory.Exists(saveDir))
                {
                    Directory.CreateDirectory(saveDir);
                }
                return saveDir;
            }
        }
        public static string GetResourceTempFileFolder
        {
            get
            {
                var dir = GetResourcesDir + "\\tempFiles\\";
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                return dir;
            }
        }
        public static string GetResourceTemplate
        {
            get
            {
                string saveDir = GetResourcesDir + "\\templates\\";
                if (!Directory.Exists(saveDir))
                {
                    Directory.CreateDirectory(saveDir);
                }
                return saveDir;
            }
        }
        /// <summary>
        /// Unlike the folders above, neither this path nor the cache file path below is created
        /// here.
        /// </summary>
        public static string GetResourceTemplateMapping
        {
            get
            {
                return Path.Combine(GetResourceTemplate, "mappings");
                
            }
        }


        public static string GetResourceTemplateCacheFile
        {
            get
            {
                return Path.Combine(GetResourceTemplate, "tmpcntmp");

            }
        }

        /// <summary>
        /// Creates an empty file when missing. The stream is disposed to release its handle, so
        /// later reads and writes can open the file.
        /// </summary>
        public static string GetResourceAppkeyPinRelationFilePath
        {
            get
            {
                string saveDir = GetResourcesDir + "\\relations.json";
                if (!File.Exists(saveDir))
                {
                    File.Create(saveDir).Dispose();
                }
                return saveDir;
            }
        }

        public static string GetNotificationStatusFile
        {
            get
            {
                string saveDir = GetResourcesDir + "\\notification.json";
                if (!File.Exists(saveDir))
                {
                    File.Create(saveDir).Dispose();
                }
                return saveDir;
            }
        }

        /// <summary>
        /// Log\Info under the base directory; this property does not create it.
        /// </summary>
        public static string GetLogFilePath
        {
            get
            {
                string saveDir = Path.Combine(GetBaseDir(), "Log", "Info");
                return saveDir;
            }
        }

        /// <summary>
        /// Path only; whether the file exists is not checked.
        /// </summary>
        public static string GetFontsMap
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory + "\\Config\\fontsMap.json";
            }
        }

        public static string GetFontPath
        {
            get
            {
                string saveDir = AppDomain.CurrentDomain.BaseDirectory + "\\fonts\\";
                if (!Directory.Exists(saveDir))
                {
                    Directory.CreateDirectory(saveDir);
                }
                return saveDir;
            }
        }

        /// <summary>
        /// Null when appSettings has no Environment key; GetAppSignPath compares it with "uat".
        /// </summary>
        public static string GetEnvironmentConfig
        {
            get
            {
                return ConfigurationManager.AppSettings["Environment"]?.ToString();
            }
        }


        /// <summary>
        /// Machine-wide folder under the common application data location, created if absent; it
        /// holds the uuid.txt copy used by GetUUID.
        /// </summary>
        public static string GetAppDataTmpPath
        {
            get
            {
                string saveDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JDPrinter");
                if (!Directory.Exists(saveDir))
                {
                    Directory.CreateDirectory(saveDir);
                }
                return saveDir;
            }
        }
    }
}
