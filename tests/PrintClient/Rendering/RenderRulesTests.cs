/*
 * Checks three rendering rules without the running program: how template length strings become
 * print units and inches, how a jtable splits its rows into pages, and how error texts map to
 * reply codes and messages.
 */
using System.Drawing;
using System.Linq;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.exception;
using TELVOVIO.OpenCloudPrint.PrintClient.Processd;
using Xunit;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient.Rendering
{
    public class RenderRulesTests
    {
        [Fact]
        public void TemplateLengthsAreHundredthsOfAnInch()
        {
            // A plain number and a number with a px suffix both come out unchanged, and a null
            // string gives 0 rather than throwing.
            Assert.Equal(12.5f, UnitTransform.StrDataTransToPrintUnit("12.5"));
            Assert.Equal(2f, UnitTransform.StrDataTransToPrintUnit("2px"));
            Assert.Equal(0f, UnitTransform.StrDataTransToPrintUnit(null));
            // With no unit, 50 is read as hundredths and gives 0.5 inch; with mm, 25.4 gives one
            // inch, compared to five decimal places.
            Assert.Equal(0.5f, UnitTransform.StrDataTransToInch("50", ""));
            Assert.Equal(1f, UnitTransform.StrDataTransToInch("25.4", "mm"), 5);
            // Going back, 1.5 inches times 100 gives 150 print units.
            Assert.Equal(150f, UnitTransform.TransInchToDOCPrintInch(1.5f));
        }

        [Fact]
        public void JtablePagesCountRowsByTheirTallestCellInPrintUnits()
        {
            var table = (JObject)Documents.Items("table.json")[0];
            var row = table["lists"][0];
            // The second cell of the row is made 9 tall while both cells' children are 5, so the
            // row's height comes from its tallest cell.
            row[1]["height"] = "9";
            row[0]["children"][0]["height"] = "5";
            row[1]["children"][0]["height"] = "5";
            // Ten deep copies of that row form the table body, and the header is hidden so only
            // body rows fill the 100px height.
            table["lists"] = new JArray(Enumerable.Range(0, 10).Select(i => row.DeepClone()));
            table["hideHeader"] = "true";
            table["height"] = "100px";

            using (var g = Graphics.FromImage(new Bitmap(1, 1)))
            {
                // A 1x1 bitmap supplies the Graphics object the table process measures with, and
                // the resulting page count must be 4.
                Assert.Equal(4, new JtableProcess(table, g, 0, 0, 0).CalTablePageSize());
            }
        }

        [Fact]
        public void ErrorMessagesMapToTheReplyCodesAndTexts()
        {
            // An error text that starts with a known code and a colon keeps the part after the
            // colon as both messages, and maps to both the numeric code and the code itself.
            var missing = ErrorMessageProcess.ErrorForPrintStatus("JDE0000002:templateCode");
            Assert.Equal("缺少参数:templateCode", missing.RspToUserMsg);
            Assert.Equal("缺少参数:templateCode", missing.PrintErrorMessage);
            Assert.Equal("401", missing.ReturnErrorCode);
            Assert.Equal("JDE0000002", missing.ReturnErrorCodeV3);

            // Text without a known code, and a null text, fall back to the generic unknown-error
            // code.
            var unknown = ErrorMessageProcess.ErrorForPrintStatus("Object reference not set to an instance of an object");
            Assert.Equal("JDEx000000", unknown.ReturnErrorCodeV3);
            Assert.Equal("未知错误", unknown.RspToUserMsg);
            Assert.Equal("JDEx000000", ErrorMessageProcess.ErrorForPrintStatus(null).ReturnErrorCodeV3);
        }
    }
}
