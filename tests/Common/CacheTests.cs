/*
 * Exercises both caches. CachUtile has entries with an optional lifetime, a token store where the
 * first value wins and a separate dictionary store. The generic MemoryCacheUtil creates values
 * lazily.
 */
using System.Threading;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Common.Utilities;
using Xunit;

namespace TELVOVIO.OpenCloudPrint.Tests.Common
{
    public class CacheTests
    {
        [Fact]
        public void CachesStoreReadAndExpire()
        {
            CachUtile.Add("cache-test", "kept");
            CachUtile.Add("cache-test-short", "gone soon", 1);
            Assert.Equal("kept", CachUtile.GetValue("cache-test"));
            Assert.Equal("gone soon", CachUtile.GetValue("cache-test-short"));
            // A sleep of 1.5 seconds outlasts the lifetime of 1 given above, while the entry added
            // without a lifetime stays.
            Thread.Sleep(1500);
            Assert.Null(CachUtile.GetValue("cache-test-short"));
            Assert.Equal("kept", CachUtile.Delete("cache-test"));
            Assert.Null(CachUtile.GetValue("cache-test"));

            MemoryCacheUtil<int>.Set("PDF-OffsetTop", 12);
            Assert.Equal(12, MemoryCacheUtil<int>.Get("PDF-OffsetTop"));
            // A missing key yields default(int), 0, rather than an exception.
            Assert.Equal(0, MemoryCacheUtil<int>.Get("no-such-key"));
        }

        [Fact]
        public void TokenKeepsTheFirstValueAndDictionaryOverwrites()
        {
            Assert.Equal("first", CachUtile.GetToken("token-test", "first"));
            // GetToken keeps the first value stored under a key and ignores later ones.
            Assert.Equal("first", CachUtile.GetToken("token-test", "second"));

            CachUtile.AddDic("dic-test", "A,B");
            CachUtile.AddDic("dic-test", "A,B,C");
            Assert.Equal("A,B,C", CachUtile.GetDic("dic-test"));
            Assert.Equal("", CachUtile.GetDic("no-such-key"));
            // AddDic entries live apart from Add's, so GetValue does not see them. A missing
            // dictionary key reads as an empty string, not null.
            Assert.Null(CachUtile.GetValue("dic-test"));

            var calls = 0;
            Assert.Equal(7, MemoryCacheUtil<int>.GetOrCreate("create-test", () => ++calls + 6));
            Assert.Equal(7, MemoryCacheUtil<int>.GetOrCreate("create-test", () => ++calls + 6));
            // The factory runs once, and the second call reads the cached 7, which is 1 + 6.
            Assert.Equal(1, calls);
        }
    }
}
