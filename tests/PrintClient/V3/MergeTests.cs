/*
 * Checks MergeOrderAndTemplateData, which fills a template's items from order data: field
 * conversions, table rows repeated over a list, item and cell scripts, and custom template items.
 * Merge wraps the given items in a 400 by 300 template with a payType enum and returns the merged
 * items array.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd;
using Xunit;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient.V3
{
    public class MergeTests
    {
        private static JArray Merge(string items, string data, string customItems = null, string customData = null)
        {
            // jcloudEnums maps payType codes to labels, which the jcloudEnums conversion in a
            // placeholder looks up.
            var template = "{ 'width': '400', 'height': '300', 'jcloudEnums': { 'payType': { '1': '寄付', '2': '到付' } }, 'items': " + items + " }";
            var custom = customItems == null ? null : "{ 'items': " + customItems + " }";
            return (JArray)JObject.Parse(new ProcessData().MergeOrderAndTemplateData(template, data, custom, customData))["items"];
        }

        [Fact]
        public void FieldsTakeTheirConvertedValuesAndUnknownFieldsStay()
        {
            // A placeholder takes a path and an optional conversion. int cuts 12.9 down to 12,
            // date formats epoch milliseconds in local time, and jcloudEnums,payType maps 2 to its
            // label. An unknown field and PageCount stay as written.
            var items = Merge("[{ 'type': 'text', 'content': '${receiver.name}|${count,int}|${sent,date,yyyy-MM-dd HH:mm}|${pay,jcloudEnums,payType}|${nothing}|${PageCount}' }," +
                              " { 'type': 'barcode', 'content': '${code}', 'show': '${printCode}' }]",
                              "{ 'receiver': { 'name': '张三' }, 'count': '12.9', 'sent': 1718020800000, 'pay': '2', 'code': 'JD42', 'printCode': false }");

            var sent = DateTimeOffset.FromUnixTimeMilliseconds(1718020800000).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
            Assert.Equal($"张三|12|{sent}|到付|${{nothing}}|${{PageCount}}", (string)items[0]["content"]);
            Assert.Equal("JD42", (string)items[1]["content"]);
            // A boolean false placed in show becomes the text False.
            Assert.Equal("False", (string)items[1]["show"]);
        }

        [Fact]
        public void TableRowsNamingAListRepeatForEachOfItsEntries()
        {
            var cell = "{ 'width': '100', 'height': '20', 'children': [ { 'type': 'jtext', 'value': '{0}' } ] }";
            Func<string, string> row = v => "[" + cell.Replace("{0}", v) + "]";
            // The first body row goes through order.goods, a list, so it is repeated once for each
            // of the two goods before the total row. ${shop}, outside the list, gets the same
            // value in each copy.
            var table = "[{ 'type': 'jtable', 'headers': [" + row("${shop}") + "], 'lists': [" + row("${order.goods.name} x${order.goods.qty} @${shop}") + ", " + row("total ${order.total}") + "] }]";

            var lists = Merge(table, "{ 'shop': 'S1', 'order': { 'total': 5, 'goods': [ { 'name': 'apple', 'qty': 2 }, { 'name': 'pear', 'qty': 3 } ] } }")[0];

            Assert.Equal(new[] { "apple x2 @S1", "pear x3 @S1", "total 5" }, lists["lists"].Select(r => (string)r[0]["children"][0]["value"]));
            // Header rows are filled with data but not repeated.
            Assert.Equal("S1", (string)lists["headers"][0][0]["children"][0]["value"]);
        }

        [Fact]
        public void ScriptsGiveTheContentOfItemsAndReplaceTableCells()
        {
            // A cell script sees the cell as item, and its result replaces the cell, so 7 becomes
            // 7 pcs. A script that cannot run leaves an empty value.
            var cells = "[[ { 'children': [ { 'value': '${qty}', 'script': 'item.value = item.value + \" pcs\"; item' }," +
                        " { 'value': 'x', 'script': 'no such function()' } ] } ]]";
            // An item script's result becomes the item's content: datas holds the order data,
            // @{...} inserts a field, and a script that throws empties the content even when
            // content was set.
            var items = Merge("[{ 'type': 'text', 'script': 'datas.a + datas.b' }, { 'type': 'text', 'script': '@{receiver.name} + \"!\"' }," +
                              " { 'type': 'text', 'content': 'kept', 'script': 'throw 1' }, { 'type': 'jtable', 'lists': " + cells + " }]",
                              "{ 'a': 1, 'b': 2, 'qty': 7, 'receiver': { 'name': 'Li' } }");

            Assert.Equal("3", (string)items[0]["content"]);
            Assert.Equal("Li!", (string)items[1]["content"]);
            Assert.Equal("", (string)items[2]["content"]);
            Assert.Equal("7 pcs", (string)items[3]["lists"][0][0]["children"][0]["value"]);
            Assert.Equal("", (string)items[3]["lists"][0][0]["children"][1]["value"]);
        }

        [Fact]
        public void CustomTemplateItemsAreAddedFilledWithTheCustomData()
        {
            // Custom items are appended after the template's own items and are filled from the
            // custom data, not the order data.
            var items = Merge("[{ 'type': 'text', 'content': '${name}' }]", "{ 'name': 'main' }", "[{ 'type': 'text', 'content': 'note ${remark}' }]", "{ 'remark': 'fragile' }");

            Assert.Equal(new[] { "main", "note fragile" }, items.Select(i => (string)i["content"]));
        }
    }
}
