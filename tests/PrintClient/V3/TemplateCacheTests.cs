/*
 * Tests how the print client caches templates under its two cache modes. Each test sets the mode
 * with a version 3 telegram, publishes a template answer into the folder the local test server
 * serves, and fetches the template through TemplateProcess. In "latest" mode the first template
 * fetched keeps coming back after the served version changes, after the cache list is
 * re-initialised and after the served file is deleted, until clear_cache removes the cache file.
 * In "realtime" mode every fetch returns the newest served version, and the last one fetched is
 * still returned once the served file is gone.
 */
using System;
using System.IO;
using System.Text;
using TELVOVIO.OpenCloudPrint.Common;
using Xunit;
using static TELVOVIO.OpenCloudPrint.Tests.PrintClient.V3.Telegrams;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient.V3
{
    public class TemplateCacheTests
    {
        /// <summary>
        /// Wraps a template carrying the given version as Base64 of its UTF-8 bytes in a server
        /// answer with code "200". It writes that answer under Www/template/&lt;code&gt; and
        /// returns the plain template, so tests can compare it with what a fetch yields.
        /// </summary>
        private static string Serve(string code, string version)
        {
            var template = "{\"version\":\"" + version + "\",\"items\":[]}";
            var answer = "{\"code\":\"200\",\"message\":\"ok\",\"data\":{\"tempData\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(template)) + "\"}}";
            File.WriteAllText(Path.Combine(Started.Www, "template", code), answer);
            return template;
        }

        private static string Template(string code)
        {
            string content = null, custom = null;
            TemplateProcess.GetTemplateContentByCode(code, "", ref content, ref custom);
            return content;
        }

        [Fact]
        public void LatestServesTheCachedTemplateFromMemoryAndTheLocalFileUntilCleared()
        {
            // A fresh GUID-based code keeps cache entries left by other tests or runs from
            // matching.
            var code = "C" + Guid.NewGuid().ToString("N");
            Assert.Equal("1000", (string)Run(new { version = "3", cmd = "set_cache_latest", requestId = "c1" })["code"]);
            var first = Serve(code, "1");
            Assert.Equal(first, Template(code));

            Serve(code, "2");
            // Version 2 is now served, but version 1 is still expected because latest mode does
            // not ask the server again.
            Assert.Equal(first, Template(code));
            TemplateProcess.InitialCacheList();
            File.Delete(Path.Combine(Started.Www, "template", code));
            Assert.Equal(first, Template(code));

            Assert.Equal("1000", (string)Run(new { version = "3", cmd = "clear_cache", requestId = "c2" })["code"]);
            Assert.False(File.Exists(AppManagementInfo.GetResourceTemplateCacheFile));
            // With neither the cache file nor a served file left, the lookup must throw an error
            // whose message starts with JDE0000800.
            Assert.StartsWith("JDE0000800", Assert.ThrowsAny<Exception>(() => Template(code)).Message);
        }

        [Fact]
        public void RealtimeAsksTheServerEveryTimeAndFallsBackToTheCache()
        {
            var code = "C" + Guid.NewGuid().ToString("N");
            try
            {
                Assert.Equal("1000", (string)Run(new { version = "3", cmd = "set_cache_realtime", requestId = "c3" })["code"]);
                Assert.Equal(Serve(code, "1"), Template(code));
                var second = Serve(code, "2");
                Assert.Equal(second, Template(code));
                File.Delete(Path.Combine(Started.Www, "template", code));
                Assert.Equal(second, Template(code));
            }
            finally
            {
                // Switches back to latest mode even when an assertion fails, so the other test's
                // starting mode does not depend on test order.
                Run(new { version = "3", cmd = "set_cache_latest", requestId = "c4" });
            }
        }
    }
}
