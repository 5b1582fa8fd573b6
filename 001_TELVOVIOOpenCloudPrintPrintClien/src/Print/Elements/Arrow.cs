/*
 * Draws a right-pointing open chevron for a layout element described in JSON. Position and size
 * strings are converted to print units and shifted by the page offsets. The shape is two black
 * line segments drawn straight onto the Graphics, and the method returns null. The cell-rendering
 * overload always throws.
 */
using System;
using System.Drawing;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;
using Newtonsoft.Json.Linq;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements
{
    public class Arrow: RenderElementBase
    {
        public override JObject ExecuteRender(Graphics g, JObject ja)
        {
            // Only a "show" value of "false", in any letter case, skips drawing; when the key is
            // missing, the element is drawn.
            if (ja["show"]?.ToString().ToLower() == "false")
                return null;

            float _top = Common.UnitTransform.StrDataTransToPrintUnit(ja["top"]?.ToString() ?? "0.0");
            float _left = Common.UnitTransform.StrDataTransToPrintUnit(ja["left"]?.ToString() ?? "0.0");
            float _width = Common.UnitTransform.StrDataTransToPrintUnit(ja["width"]?.ToString() ?? "0.0");
            float _height = Common.UnitTransform.StrDataTransToPrintUnit(ja["height"]?.ToString() ?? "0.0");

            _left = PageEntity.OffsetX != 0 ? _left + PageEntity.OffsetX : _left;
            _top = PageEntity.OffsetY != 0 ? _top + PageEntity.OffsetY : _top;

            // Example: left 10, top 20, width 8 and height 6 give the points (10,20), (18,23) and
            // (10,26), so the tip sits at mid-height on the right edge.
            PointF point1, point2, point3 = new PointF();
            point1 = new PointF(_left, _top);
            point2 = new PointF(_left + _width, _top + _height / 2);
            point3 = new PointF(_left, _top + _height);
            var _lineWidth = ja["lineWidth"] == null ? "1px" : ja["lineWidth"].ToString();
            _lineWidth = "1px";
            // The pen width is always converted from "1px", whatever lineWidth the JSON holds.
            float plw = Common.UnitTransform.StrDataTransToPrintUnit(_lineWidth);
            Pen p = new Pen(Color.Black, plw);
            g.DrawLine(p, point1, point2);
            g.DrawLine(p, point2, point3);
            p.Dispose();

            return null;
        }

        public override void ExecuteRender(Graphics g, JObject ja, float pX, float pY, float trHeight, float tdWidth)
        {
            throw new NotSupportedException("Cell rendering is not supported by this element.");
        }
    }
}
