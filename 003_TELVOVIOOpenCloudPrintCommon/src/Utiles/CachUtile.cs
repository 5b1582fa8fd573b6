/*
 * Two separate static key-value stores that any code in the AppDomain can reach. The first is a
 * plain Dictionary with overwrite, read and remove helpers, whose entries stay until removed. The
 * second is MemoryCache.Default, whose entries expire by time: GetToken and the three-argument Add
 * use a fixed deadline, while the two-argument Add uses a sliding two-day window. Nothing copies
 * entries from one store to the other, so a key written with AddDic cannot be read with GetValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;

namespace TELVOVIO.OpenCloudPrint.Common.Utiles
{
    public class CachUtile
    {
        /// <summary>
        /// GetDic returns "" for a missing key, so a stored empty value and an absent key read the
        /// same.
        /// </summary>
        public static Dictionary<string, string> dic = new Dictionary<string, string>();

        /// <summary>
        /// This is the shared default instance, so these keys live alongside keys stored in it by
        /// any other code.
        /// </summary>
        private static ObjectCache oCache = MemoryCache.Default;

        public static bool IsContainsKey(string key)
        {
            return dic.ContainsKey(key);
        }

        /// <summary>
        /// 添加缓存
        /// </summary>
        /// <param name="key">key值</param>
        /// <param name="value">缓存值</param>
        public static void AddDic(string key, string value)
        {
            // Removing first turns AddDic into an overwrite, because Dictionary.Add throws
            // ArgumentException on a duplicate key.
            if (dic.ContainsKey(key))
            {
                dic.Remove(key);
            }
            dic.Add(key,value);
        }

        /// <summary>
        /// 取缓存
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetDic(string key)
        {
            string result = "";

            if (dic.ContainsKey(key))
            {
                result = dic[key];
            }

            return result;
        }


        /// <summary>
        /// 清除缓存
        /// </summary>
        /// <param name="key"></param>
        public static void RemoveDic(string key)
        {
            // A null or empty key is ignored, which also avoids the ArgumentNullException that
            // ContainsKey raises for null.
            if(string .IsNullOrEmpty(key))
            {
            }
            else if (dic.ContainsKey(key))
            {
                dic.Remove(key);
            }
         
        }


        /// <summary>
        /// 获取缓存中数据，如果没有，添加值
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static string GetToken(string key, string value)
        {
            // A value under this key that is not a string counts as missing and gets replaced with
            // the given value.
            string result = oCache[key] as string;

            if (result == null)
            {
                // The deadline comes from local time at insertion; an entry set at 09:00 is gone
                // at 09:10 however often it is read.
                CacheItemPolicy cip = new CacheItemPolicy()
                {
                    AbsoluteExpiration = DateTime.Now.AddMinutes(10)//从插入开始计算10分钟，不动态更新
                };

                result = value;
                oCache.Set(key, result, cip);
            }

            return result;
        }

        #region Add

        public static void Add(string key, string value)
        {
            CacheItemPolicy cip = new CacheItemPolicy
            {
                SlidingExpiration = TimeSpan.FromDays(2) //两天，未调用就清除，调用则向后延长
            };

            oCache.Set(key, value, cip);
        }


        /// <summary>
        /// 缓存数据，
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="Seconds"></param>
        public static void Add(string key, string value,int Seconds)
        {
            // Example: Seconds = 600 makes the entry expire ten minutes after this call, whether
            // or not it is read.
            CacheItemPolicy cip = new CacheItemPolicy()
            {
                AbsoluteExpiration = DateTime.Now.AddSeconds(Seconds) //绝对到期时间
            };

            oCache.Set(key, value, cip);
        }



        #endregion
        #region GetValue

        public static string GetValue(string key)
        {
            // Returns null when the key is absent, has expired, or holds a non-string value.
            return oCache[key] as string;
        }

        #endregion
        #region GetAll

        public static List<KeyValuePair<string, object>> GetAll()
        {
            // Lists every entry in MemoryCache.Default, including entries stored there by other
            // code; the dictionary is not included.
            return oCache.ToList();
        }

        #endregion
        #region Delete

        public static object Delete(string key)
        {
            // Returns the removed value, or null if the key was not present.
            return oCache.Remove(key);
        }

        #endregion
    
    }
}
