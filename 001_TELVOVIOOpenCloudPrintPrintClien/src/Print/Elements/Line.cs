/*
 * Draws one straight line at its template position, moved by the page offset. The width and dash
 * style of the pen come from lineWidth and lineStyle, and the pen is released after drawing. Table
 * cells are not drawn by it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements
{
    /// <summary>
    /// Draws a black line of "length" from the element's top left corner, down when "orient" is
    /// "v", else to the right; lineStyle solid, dotted or dashed.
    /// </summary>
    public class Line : RenderElementBase
    {
        public override JObject ExecuteRender(Graphics g, JObject ja)
        {
            // Only a show value of "false", in any letter case, hides the line; a missing show
            // still draws it.
            if (ja["show"]?.ToString().ToLower() == "false")
                return null;

            var top = UnitTransform.StrDataTransToPrintUnit(ja["top"]?.ToString());
            var left = UnitTransform.StrDataTransToPrintUnit(ja["left"]?.ToString());
            // The page offset moves the line just as Logo and QRCode move their boxes, so all
            // elements on a page shift together.
            left = PageEntity.OffsetX != 0 ? left + PageEntity.OffsetX : left;
            top = PageEntity.OffsetY != 0 ? top + PageEntity.OffsetY : top;

            var lineStyle = ja["lineStyle"]?.ToString();
            var lineWidth = UnitTransform.StrDataTransToPrintUnit(ja["lineWidth"]?.ToString());
            var length = UnitTransform.StrDataTransToPrintUnit(ja["length"]?.ToString());
            var orient = ja["orient"]?.ToString();
            var pen = new Pen(Color.Black, lineWidth);
            // lineStyle is matched in any letter case, and a missing or unknown style gives a
            // solid line.
            switch (lineStyle?.ToLower())
            {
                case "dotted":
                    pen.DashStyle = DashStyle.Dot;
                    break;
                case "dashed":
                    pen.DashStyle = DashStyle.Dash;
                    break;
                default:
                    pen.DashStyle = DashStyle.Solid;
                    break;
            }

            // orient must be exactly "v"; "V" or a missing orient draws across. For example, with
            // left 5, top 10 and length 20, "v" ends at (5, 30) and anything else ends at (25,
            // 10).
            if ("v".Equals(orient))
            {
                g.DrawLine(pen, left, top, left, top + length);
            }
            else
            {
                g.DrawLine(pen, left, top, left + length, top);
            }
            pen.Dispose();
            return null;
        }

        public override void ExecuteRender(Graphics g, JObject ja, float pX, float pY, float trHeight, float tdWidth)
        {
            throw new NotSupportedException("Cell rendering is not supported by this element.");
        }
    }
}
