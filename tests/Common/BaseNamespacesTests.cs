/*
 * Tests three shared pieces. The first is a print telegram bound from JSON by ReadAsAsync and
 * written back out. The second is the script engine, which exposes the data as datas and the
 * template cell as item. The third is the Unix-millisecond date conversion, which is run a second
 * time in a child process with its own time zone.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.Common.Utilities;
using TELVOVIO.OpenCloudPrint.JsEngine;
using TELVOVIO.OpenCloudPrint.Model;
using TELVOVIO.OpenCloudPrint.Tests.PrintClient.Rendering;
using Xunit;

namespace TELVOVIO.OpenCloudPrint.Tests.Common
{
    public class BaseNamespacesTests
    {
        [Fact]
        public void BoundTelegramSerialisesBackToItsFields()
        {
            // Every field gets a non-default value, so the round trips below fail if any property
            // is dropped, renamed or reset on the way back.
            var telegram = JObject.Parse(@"{""version"":""3"",""key"":""k1"",""orderType"":""Print"",""parameters"":{""printName"":""PDF"",""copies"":2},
                ""taskID"":""t1"",""pin"":""p"",""operator"":""o"",""appKey"":""a"",""templateCode"":""T001"",""outputConfig"":[{""outputType"":""print""}],
                ""printData"":[{""name"":""张三""}],""cmd"":""print"",""requestId"":""r1"",""task"":{""documents"":[]},""printName"":""PDF"",""printType"":""1"",
                ""cookies"":""c"",""isUseCatch"":true,""tempType"":""0""}");
            var content = new StringContent(telegram.ToString(), Encoding.UTF8, "application/json");

            // ReadAsAsync picks the JSON formatter from the content's media type and binds the
            // body to the entity.
            var entity = content.ReadAsAsync<OpenCloudTelegramEntity>().Result;

            Assert.Equal(new[] { "k1", "3", "Print", "PDF" }, new[] { entity.Key, entity.Version, entity.OrderType, entity.Parameters.PrintName });
            // DeepEquals ignores property order but not names or value types. Both JsonConvert and
            // the entity's own ToString must therefore write the same camel-case names, keep
            // copies a number and keep isUseCatch a boolean.
            Assert.True(JToken.DeepEquals(telegram, JObject.Parse(JsonConvert.SerializeObject(entity))));
            Assert.True(JToken.DeepEquals(telegram, JObject.Parse(entity.ToString())));
        }

        [Fact]
        public void ScriptReadsTheDataAndTheItemAndReturnsJson()
        {
            var engine = new JavaScriptEngine();
            engine.AddDataToContext(JObject.Parse(@"{""order"":{""code"":""A1"",""amount"":120}}"));
            engine.AddItemContext(JObject.Parse(@"{""type"":""text"",""value"":""""}"));

            // The script edits item through cell and ends with cell; the engine returns that last
            // value as compact JSON. The amount 120 exceeds 100, so ' big' is appended to A1.
            var result = engine.ExecuteFunction("var cell = item; cell.value = datas.order.code + (datas.order.amount > 100 ? ' big' : ''); cell");

            Assert.Equal(@"{""type"":""text"",""value"":""A1 big""}", result);
        }

        [Fact]
        public void ExtensionEqualsDateTimeUtil()
        {
            var now = DateTime.Now;
            // The extension method and the static helper must give the same number for the same
            // instant.
            Assert.Equal(DateTimeUtil.ConvertDateTimeToLong(now), now.ConvertDateTimeToLong());

            // Unix milliseconds, in summer time too: noon in Berlin on 1 July 2024 is 10:00 UTC.
            var summer = DocumentRenderingTests.Run("env", "TZ=Europe/Berlin csharp -r:" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TELVOVIO.OpenCloudPrint.Common.dll") +
                " -e \"print(TELVOVIO.OpenCloudPrint.Common.Utilities.DateTimeUtil.ConvertDateTimeToLong(new DateTime(2024, 7, 1, 12, 0, 0))); print(TELVOVIO.OpenCloudPrint.Common.Utilities.DateTimeUtil.ConvertLongToDateTime(1719828000000L).Hour);\"");
            // The child process prints two lines, and dropping empty entries removes the trailing
            // newline so the pair compares exactly. Setting TZ on a fresh process lets summer time
            // be tested whatever zone the machine runs in.
            Assert.Equal(new[] { "1719828000000", "12" }, summer.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
