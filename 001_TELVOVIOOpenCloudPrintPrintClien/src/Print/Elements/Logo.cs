/*
 * Draws a logo image into its template box, moved by the page offset, but only when the page's
 * logo settings turn on the element's position. The image is made from the content string, in gray
 * when logoGray is 1. Table cells are not drawn by it.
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
    /// Draws the logo image of the content in the element's box when the printer's settings ask
    /// for it: "position" top with LogoTop 1, or bottom with LogoBottom 1; gray with LogoGray 1.
    /// </summary>
    public class Logo : RenderElementBase
    {
        public override JObject ExecuteRender(Graphics g, JObject ja)
        {
            var content = ja["content"]?.ToString();
            var position = ja["position"]?.ToString();
            // && binds before ||, so the logo is drawn for "top" with logoTop 1 or for "bottom"
            // with logoBottom 1. Empty content or any other position draws nothing, and unlike
            // Line, show is not read here.
            if (string.IsNullOrEmpty(content) || !(position == "top" && PageEntity.logoTop == 1 || position == "bottom" && PageEntity.logoBottom == 1))
                return null;

            var top = UnitTransform.StrDataTransToPrintUnit(ja["top"]?.ToString());
            var left = UnitTransform.StrDataTransToPrintUnit(ja["left"]?.ToString());
            var width = UnitTransform.StrDataTransToPrintUnit(ja["width"]?.ToString());
            var height = UnitTransform.StrDataTransToPrintUnit(ja["height"]?.ToString());
            left = PageEntity.OffsetX != 0 ? left + PageEntity.OffsetX : left;
            top = PageEntity.OffsetY != 0 ? top + PageEntity.OffsetY : top;

            // The image is scaled to exactly width x height.
            g.DrawImage(ImageChangeUtile.GetImage(content, PageEntity.logoGray == 1), left, top, width, height);
            return null;
        }

        public override void ExecuteRender(Graphics g, JObject ja, float pX, float pY, float trHeight, float tdWidth)
        {
            throw new NotSupportedException("Cell rendering is not supported by this element.");
        }
    }
}
