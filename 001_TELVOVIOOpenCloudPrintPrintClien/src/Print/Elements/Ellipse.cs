/*
 * Draws an ellipse element described by a JSON object. The positioned overload reads the box in
 * print units, shifts it by the page offset, builds a pen from the line style, width and colour,
 * and hands everything to DrawShape. DrawShape is virtual, so a subclass can draw a different
 * figure in the same box with the same pen and fill. The cell overload passes its arguments
 * through AtCell and then takes the same path.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements
{
    internal class Ellipse : RenderElementBase
    {
        public override JObject ExecuteRender(Graphics g, JObject ja)
        {
            var content = ja["content"] == null ? "" : ja["content"].ToString();

            // Only the text "false", in any letter case, hides the element; a missing key or any
            // other value draws it.
            if (ja["show"]?.ToString().ToLower() == "false") return null;

            // A missing key counts as "0.0", so an element without width or height gets a
            // zero-sized box.
            var top = UnitTransform.StrDataTransToPrintUnit(ja["top"]?.ToString() ?? "0.0");
            var left = UnitTransform.StrDataTransToPrintUnit(ja["left"]?.ToString() ?? "0.0");
            var width = UnitTransform.StrDataTransToPrintUnit(ja["width"]?.ToString() ?? "0.0");
            var height = UnitTransform.StrDataTransToPrintUnit(ja["height"]?.ToString() ?? "0.0");

            // Every element is shifted by the page-wide offset held in PageEntity, in the same way
            // as the Image and Paging elements.
            left = PageEntity.OffsetX != 0 ? left + PageEntity.OffsetX : left;
            top = PageEntity.OffsetY != 0 ? top + PageEntity.OffsetY : top;

            var lineStyle = ja["lineStyle"] != null ? ja["lineStyle"].ToString() : "solid";
            var lineWidth = ja["lineWidth"] != null ? ja["lineWidth"].ToString() : "1";
            var lineColor = ja["lineColor"] != null ? ja["lineColor"].ToString() : "#000000";
            var backgroundColor = ja["backgroundColor"] != null ? ja["backgroundColor"].ToString() : "transparent";

            Pen myPen = new Pen(ColorTranslator.FromHtml(lineColor)); //创建画笔对象
            // A "px" suffix is removed first, so "2px" gives a width of 2. Text that is not a
            // number makes Convert.ToSingle throw, and this method does not catch that.
            myPen.Width = Convert.ToSingle(lineWidth.Replace("px", "").Trim());
            // The style is lowercased and trimmed first, so " Dashed " gives DashStyle.Dash. Any
            // unknown style draws a solid line.
            switch (lineStyle.ToLower().Trim())
            {
                case "solid":
                    myPen.DashStyle = DashStyle.Solid; //实线                        
                    break;
                
                case "dotted":
                    myPen.DashStyle = DashStyle.Dot; //点线 
                    break;

                case "dashed":
                    myPen.DashStyle = DashStyle.Dash; //虚线
                    break;
                
                default:
                    myPen.DashStyle = DashStyle.Solid; //实线   
                    break;
            }

            // The pen is disposed right after this call, so DrawShape must not keep it.
            DrawShape(g, myPen, backgroundColor, left, top, width, height);
            myPen.Dispose();

            return null;
        }

        /// <summary>
        /// Draws the shape in the box with the pen, filled with the background colour unless it
        /// is "transparent".
        /// </summary>
        protected virtual void DrawShape(Graphics g, Pen myPen, string backgroundColor, float left, float top, float width, float height)
        {
            // The fill is drawn before the outline so that the outline stays visible on top of it.
            if (backgroundColor != "transparent")
                g.FillEllipse(new SolidBrush(ColorTranslator.FromHtml(backgroundColor)), left, top, width, height);
            g.DrawEllipse(myPen, left, top, width, height);
        }

        /// <summary>
        /// Draws the ellipse in the table cell.
        /// </summary>
        public override void ExecuteRender(Graphics g, JObject ja, float pX, float pY, float trHeight, float tdWidth)
        {
            // The object returned by AtCell is drawn exactly like a positioned element.
            ExecuteRender(g, AtCell(ja, pX, pY, trHeight, tdWidth));
        }
    }
}
