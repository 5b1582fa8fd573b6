/*
 * Turns the content string into a QR code image and draws it stretched to the element's box, moved
 * by the page offset. Empty content or a show of "false" draws nothing. Table cells are not drawn
 * by it.
 */
using System;
using System.Drawing;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements
{
    /// <summary>
    /// Draws the content as a QR code stretched to the element's box.
    /// </summary>
    public class QRCode : RenderElementBase
    {
        public override JObject ExecuteRender(Graphics g, JObject ja)
        {
            var content = ja["content"]?.ToString();
            if (string.IsNullOrEmpty(content) || ja["show"]?.ToString().ToLower() == "false")
                return null;

            var top = UnitTransform.StrDataTransToPrintUnit(ja["top"]?.ToString());
            var left = UnitTransform.StrDataTransToPrintUnit(ja["left"]?.ToString());
            var width = UnitTransform.StrDataTransToPrintUnit(ja["width"]?.ToString());
            var height = UnitTransform.StrDataTransToPrintUnit(ja["height"]?.ToString());
            left = PageEntity.OffsetX != 0 ? left + PageEntity.OffsetX : left;
            top = PageEntity.OffsetY != 0 ? top + PageEntity.OffsetY : top;

            // The code image has its own size and DrawImage scales it to width x height, so a box
            // that is not square stretches it unevenly; using disposes the image once it is drawn.
            using (var code = BarCodeUtile.Create_ImgCode(content, 10))
            {
                g.DrawImage(code, left, top, width, height);
            }
            return null;
        }

        public override void ExecuteRender(Graphics g, JObject ja, float pX, float pY, float trHeight, float tdWidth)
        {
            throw new NotSupportedException("Cell rendering is not supported by this element.");
        }
    }
}
