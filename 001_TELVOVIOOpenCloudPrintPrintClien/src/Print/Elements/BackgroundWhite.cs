/*
 * Renders text as centred, bold black characters with no fill behind them. It uses the same sizing
 * rules as the black-band text element: JSON geometry in print units plus page offsets, a font
 * size cut by 1.57 from 5 upward, and a height measured from the text that doubles when the text
 * wraps. Empty content or a show value of "false" draws nothing.
 */
using System;
using System.Drawing;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;
using Newtonsoft.Json.Linq;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements
{
    class BackgroundWhite:RenderElementBase
    {
        public override JObject ExecuteRender(Graphics g, JObject ja)
        {
            var _content = ja["content"] == null ? "" : ja["content"].ToString();
            if (string.IsNullOrEmpty(_content) || ja["show"]?.ToString().ToLower() == "false")
                return null;

            float _top = Common.UnitTransform.StrDataTransToPrintUnit(ja["top"]?.ToString() ?? "0.0");
            float _left = Common.UnitTransform.StrDataTransToPrintUnit(ja["left"]?.ToString() ?? "0.0");
            float _width = Common.UnitTransform.StrDataTransToPrintUnit(ja["width"]?.ToString() ?? "0.0");
            float _height = Common.UnitTransform.StrDataTransToPrintUnit(ja["height"]?.ToString() ?? "0.0");

            _left = PageEntity.OffsetX != 0 ? _left + PageEntity.OffsetX : _left;
            _top = PageEntity.OffsetY != 0 ? _top + PageEntity.OffsetY : _top;
            
            string _fontName = ja["fontName"] != null ? ja["fontName"].ToString() : "黑体";
            float _fontSize = ja["fontSize"] == null ? 0.0f : (float)ja["fontSize"];
            string _backgroundColor = (string)ja["backgroundColor"];
            string _foreColor = (string)ja["foreColor"];
            
            StringFormat format = new StringFormat();
            format.FormatFlags = StringFormatFlags.NoClip;
            format.Alignment = StringAlignment.Center;
            // Example: fontSize 12 gives a 10.43 font, while 3 stays 3; a missing fontSize becomes
            // 0.
            Font _font = FontUtility.CreateFont(_fontName, _fontSize >= 5 ? _fontSize - 1.57f : _fontSize, FontStyle.Bold);
            var _contentSizeF = g.MeasureString(_content, _font);
            var _containerSizeF = new SizeF(_width, float.MaxValue);
            float _contentSizeF_width = _contentSizeF.Width;
            float _contentSizeF_height = _contentSizeF.Height;
            // lineFilled counts lines after wrapping to the element width with unlimited height.
            // Above one line, the top moves up by half a line and the height doubles, so a line
            // height of 10 gives a top 5 units higher and a height of 20.
            g.MeasureString(_content, _font, _containerSizeF, format, out int cf, out int lineFilled);
            _top = lineFilled > 1 ? _top - _contentSizeF_height / 2 : _top;
            _contentSizeF_height = lineFilled > 1 ? _contentSizeF_height * 2 : _contentSizeF_height;

            // Unlike the black-band element, no background is filled and the text is not shifted
            // down.
            RectangleF myRectangle = new RectangleF(_left, _top, _width, _contentSizeF_height);
            g.DrawString(_content, _font, Brushes.Black, myRectangle, format);
            
            format.Dispose();
            _font.Dispose();
            return null;
        }

        public override void ExecuteRender(Graphics g, JObject ja, float pX, float pY, float trHeight, float tdWidth)
        {
            throw new NotSupportedException("Cell rendering is not supported by this element.");
        }
    }
}
