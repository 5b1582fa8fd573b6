/*
 * Draws a watermark text element. Its box is read from JSON and shifted by the page offset, and
 * the content is drawn bold and centered in gray, with alpha taken from the page's WaterOpacity.
 * whiteSpace chooses the fitting: pre-line limits drawing to whole lines, pre-wrap measures the
 * text, and every other value shrinks the font until the text fits the box. The shrink helpers
 * replace the Font through ref, so the font disposed at the end is the final one.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Drawing;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements
{
    class Water : RenderElementBase
    {
        public override JObject ExecuteRender(Graphics g, JObject ja)
        {
            string content = ja["content"] == null ? "" : ja["content"].ToString();
            if (string.IsNullOrEmpty(content) || ja["show"]?.ToString().ToLower() == "false")
            {
                return null; 
            }
            //取出位置数据
            float top = UnitTransform.StrDataTransToPrintUnit(ja["top"]?.ToString() ?? "0.0");
            float left = UnitTransform.StrDataTransToPrintUnit(ja["left"]?.ToString() ?? "0.0");
            float width = UnitTransform.StrDataTransToPrintUnit(ja["width"]?.ToString() ?? "0.0");
            float height = UnitTransform.StrDataTransToPrintUnit(ja["height"]?.ToString() ?? "0.0");
            left = PageEntity.OffsetX != 0 ? left + PageEntity.OffsetX : left;
            top = PageEntity.OffsetY != 0 ? top + PageEntity.OffsetY :  top;
            //取得水印的透明度
            int alphaPar = PageEntity.WaterOpacity;
            //解析所有的样式
          
            string fontName = ja["fontName"] != null ? ja["fontName"].ToString() : "黑体";
            // Unlike Text, the default size is 0. Sizes under 5 are passed on unchanged, while 12,
            // for example, becomes 10.43.
            float fontSize = ja["fontSize"] == null ? 0 : (float)ja["fontSize"];
            var whiteSpace = ja["whiteSpace"] != null ? ja["whiteSpace"].ToString() : "normal";
            var writingMode = ja["writingMode"] != null ? ja["writingMode"].ToString() : "lr";
            Font f = TELVOVIO.OpenCloudPrint.Common.Utiles.FontUtility.CreateFont(fontName, fontSize >= 5 ? fontSize - 1.57f : fontSize, FontStyle.Bold);

            #region 创建字符串格式对象fmtText
            StringFormat fmtText = new StringFormat();
            fmtText.Alignment = StringAlignment.Center;
            fmtText.LineAlignment = StringAlignment.Center;
            float rectHeigh = height;
            float rectWidth = width;

            switch (whiteSpace)
            {
                case "pre-line":
                    // LineLimit draws only the lines that fit completely in the box, leaving out a
                    // partly visible last line.
                    fmtText.FormatFlags = StringFormatFlags.LineLimit;
                    break;  
                case "pre-wrap":
                    fmtText.FormatFlags = StringFormatFlags.NoClip;
                    switch (writingMode)
                    {
                        case "tb":
                            { 
                                SizeF size = new SizeF(float.MaxValue, height); int charFit, charFitLine;
                                SizeF txtSize = g.MeasureString(content, f, size, fmtText, out charFit, out charFitLine);
                                rectWidth = txtSize.Width;
                            }
                            break;
                        default:
                            {
                                var txtSize = g.MeasureString(content, f, (int)width, fmtText);
                                rectHeigh = txtSize.Height;
                            }
                            break;
                    }
                    break;
                case "compress-wrap":
                default:
                    fmtText.FormatFlags = StringFormatFlags.NoClip;
                    switch (writingMode)
                    {
                        case "tb": AutoSmallForVerticalText(ref f, content, width, height, g, FontStyle.Bold, fmtText); break;
                         default: AutoSmallForMulti(ref f, content, width, height, g, FontStyle.Bold, fmtText); break;
                    }
                    break;
            }

            // A fixed gray of 70,70,70 whose transparency comes only from the page; the element's
            // own color settings are not read.
            SolidBrush brush = new SolidBrush(Color.FromArgb(alphaPar, 70, 70, 70));
           
            // Drawing uses the element's own box with 4 extra units of height.
            RectangleF drawRect = new RectangleF(left, top, width, height + 4);
            #endregion

            #region 绘制文本
            g.DrawString(content, f, brush, drawRect, fmtText);
            brush.Dispose();
            f.Dispose();
            fmtText.Dispose();
            #endregion
            return null;
        }

        /// <summary>
        /// Draws nothing, so a watermark passed through the table-cell overload produces no output.
        /// </summary>
        public override void ExecuteRender(Graphics g, JObject ja, float pX, float pY, float trHeight, float tdWidth)
        {
        }

        #region Functions
        /// <summary>
        /// 自动缩小文本以合适宽度和高度
        /// </summary>
        /// <param name="f">原始字体</param>
        /// <param name="content">文本</param>
        private void AutoSmallForMulti(ref Font f, string content, float rectWidth, float rectHeight, Graphics g,FontStyle style, StringFormat fmtText)
        {
            float oldFontSize = f.Size;
            string familyName = f.FontFamily.Name;
            float slectHeight = g.MeasureString(content, f, (int)rectWidth, fmtText).Height;
            // Shrinks in steps of 0.25 and stops once the wrapped height fits or the size falls to
            // 0.25 or below. For example, 10.43 with text measuring too tall takes steps 10.18,
            // 9.93 and so on. The old font is disposed before each replacement.
            while (slectHeight > rectHeight && oldFontSize > 0.25F)
            {
                f.Dispose();
                oldFontSize -= 0.25F;
                f = TELVOVIO.OpenCloudPrint.Common.Utiles.FontUtility.CreateFont(familyName, oldFontSize, style);
                slectHeight = g.MeasureString(content, f, (int)rectWidth, fmtText).Height;
            }

        }

        private void AutoSmallForVerticalText(ref Font f, string content, float rectWidth, float rectHeight, Graphics g, FontStyle style, StringFormat fmt)
        {
            SizeF sizef = new SizeF(float.MaxValue, rectHeight); int charFit, charFitLine;
            float oldFontSize = f.Size;
            string familyName = f.FontFamily.Name;
            var srcfWidth = g.MeasureString(content, f, sizef, fmt, out charFit, out charFitLine).Width;
            // Column breaks follow the box height, and the font shrinks until the total column
            // width is no more than rectWidth, with the same 0.25 step and floor as above.
            while (srcfWidth > rectWidth && oldFontSize > 0.25F)
            {
                f.Dispose();
                oldFontSize -= 0.25F;
                f = TELVOVIO.OpenCloudPrint.Common.Utiles.FontUtility.CreateFont(familyName, oldFontSize, style);
                srcfWidth = g.MeasureString(content, f, sizef, fmt, out charFit, out charFitLine).Width;
            }
        }
        #endregion
    }
}
