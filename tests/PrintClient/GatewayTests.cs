using System;
using System.IO;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using Xunit;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient
{
    public class GatewayTests
    {
        private static string Answer(string path) => File.ReadAllText(Path.Combine(Started.Www, path));

        [Fact]
        public void GatewayCallsArriveSignedAtTheStandIn()
        {
            Started.Ensure();
            var body = "{\"uuid\":\"" + Guid.NewGuid().ToString("N") + "\"}";
            const string standIn = "http://localhost:9120/gateway/";

            // The print log uses the configured URL and the others use fixed paths on the same
            // server. Each result is the raw body of the reply.
            Assert.Equal(Answer("gateway/printlog"), GatewayUtils.SendPrintLogAsync(ConfigurationUtil.PrintLogUrl, ConfigurationUtil.ServiceDomain, body, 0).Result);
            Assert.Equal(Answer("gateway/preview"), GatewayUtils.SendPreviewImg(standIn + "preview", ConfigurationUtil.ServiceDomain, body).Result);
            Assert.Equal(Answer("gateway/heartbeat"), GatewayUtils.SendHeartbeatAsync(standIn + "heartbeat", ConfigurationUtil.ServiceDomain, body).Result);
            Assert.Equal(Answer("gateway/update"), GatewayUtils.CheckUpdateAsync(standIn + "update", ConfigurationUtil.ServiceDomain).Result);

            foreach (var path in new[] { "gateway/printlog", "gateway/preview", "gateway/heartbeat" })
            {
                var posted = Started.LastPosted(path);
                Assert.StartsWith("POST /" + path, posted);
                // The domain header must reach the server with every signed call.
                Assert.Contains("LOP-DN: localhost", posted);
                Assert.Contains("content-md5: " + GatewayUtils.MD5(body), posted);
                // The recording keeps the raw request, with an empty line between the headers and
                // the body.
                Assert.EndsWith("\n\n" + body, posted);
            }
            // The update check sends no body but is still signed with the MD5 of an empty string.
            Assert.Contains("content-md5: " + GatewayUtils.MD5(""), Started.LastPosted("gateway/update"));
        }

        [Fact]
        public void FailedOrIncompleteCallsAnswerWithoutThrowing()
        {
            Started.Ensure();
            // For an unknown path these calls swallow the failure and return an empty string.
            Assert.Equal("", GatewayUtils.SendPrintLogAsync("http://localhost:9120/no/such/gateway", ConfigurationUtil.ServiceDomain, "{}", 1).Result);
            Assert.Equal("", GatewayUtils.SendHeartbeatAsync("http://localhost:9120/no/such/gateway", ConfigurationUtil.ServiceDomain, "{}").Result);
            // An empty body gets back an answer containing ArguementNull instead of a thrown
            // exception.
            Assert.Contains("ArguementNull", GatewayUtils.SendPrintLogAsync(ConfigurationUtil.PrintLogUrl, ConfigurationUtil.ServiceDomain, "", 0).Result);
            // Only CheckUpdateAsync lets the failure out, and reading Result surfaces it as an
            // AggregateException.
            Assert.Throws<AggregateException>(() => GatewayUtils.CheckUpdateAsync("http://localhost:9120/no/such/gateway", ConfigurationUtil.ServiceDomain).Result);
        }
    }
}
