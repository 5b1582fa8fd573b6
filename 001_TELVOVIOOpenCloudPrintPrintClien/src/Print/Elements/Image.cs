/*
 * Draws an image element described by a JSON object. Nothing is drawn when the content is empty or
 * "show" is "false". Otherwise the content is passed through the SfIcons lookup tables, decoded by
 * ImageChangeUtile.GetImage, and optionally reduced to a thumbnail for "zoom". The result is drawn
 * into the box, shifted by the page offset. Any exception is logged together with the element's
 * JSON and is not rethrown, so the method returns null in every case.
 */
using System;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements
{
    public class Image : RenderElementBase
    {
        public override JObject ExecuteRender(Graphics g, JObject ja)
        {
            try
            {
                var content = ja["content"] == null ? "" : ja["content"].ToString();
                var sizeMode = ja["sizeMode"]?.ToString();
                
                // This check runs before any size parsing, so hidden or empty images cost nothing
                // further.
                if (string.IsNullOrEmpty(content) || ja["show"]?.ToString().ToLower() == "false")
                    return null;

                var top = UnitTransform.StrDataTransToPrintUnit(ja["top"]?.ToString() ?? "0.0");
                var left = UnitTransform.StrDataTransToPrintUnit(ja["left"]?.ToString() ?? "0.0");
                var width = UnitTransform.StrDataTransToPrintUnit(ja["width"]?.ToString() ?? "0.0");
                var height = UnitTransform.StrDataTransToPrintUnit(ja["height"]?.ToString() ?? "0.0");

                left = PageEntity.OffsetX != 0 ? left + PageEntity.OffsetX : left;
                top = PageEntity.OffsetY != 0 ? top + PageEntity.OffsetY : top;

                // The match is exact and case-sensitive, so "codamount:visible" is not replaced.
                if (content.Equals("CODAmount:Visible"))
                {
                    content = SfIcons.CodAmountDict["CodAmount"];
                }

                // The three lookups run in this order. Each one replaces content when its key is
                // present, so a value found in one table is checked as a key in each later table.
                if (SfIcons.AbFlagDict.Keys.Contains(content))
                    content = SfIcons.AbFlagDict[content];

                if (SfIcons.PrintIconDict.Keys.Contains(content))
                    content = SfIcons.PrintIconDict[content];

                if (SfIcons.XbFlagDict.Keys.Contains(content))
                    content = SfIcons.XbFlagDict[content];

                // After the lookups, content of ten characters or fewer draws nothing.
                if (content.Length <= 10) return null;

                var img = ImageChangeUtile.GetImage(content, false);
                // Only the exact value "zoom" makes a thumbnail. For any other mode, DrawImage
                // stretches the decoded image to the box.
                if (!string.IsNullOrEmpty(sizeMode) && sizeMode == "zoom")
                {
                    // The using block disposes the decoded image once the thumbnail exists, and
                    // img then refers to the thumbnail. Height is passed before width, and both
                    // are truncated to int.
                    using (var original = img) img = ImageChangeUtile.GetThumbnail2(original, (int)height, (int)width);
                }

                g.DrawImage(img,
                    left,
                    top,
                    width,
                    height);
                img.Dispose();
            }
            catch (Exception ex)
            {
                // The caller gets null here as well, so a failed image cannot be told apart from a
                // hidden one.
                logger.Error("Item Render Error " + Environment.NewLine + ja.ToString() + Environment.NewLine +
                             ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Draws the image in the table cell.
        /// </summary>
        public override void ExecuteRender(Graphics g, JObject ja, float pX, float pY, float trHeight, float tdWidth)
        {
            ExecuteRender(g, AtCell(ja, pX, pY, trHeight, tdWidth));
        }
    }
}
