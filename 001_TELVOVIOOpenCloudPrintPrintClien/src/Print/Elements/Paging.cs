/*
 * Draws page-number text. Placeholders in the element's content are replaced with the current page
 * and the page total from PageEntity, and ExecuteText then lays out and draws the result. The
 * positioned overload takes its box from the JSON keys. The cell overload takes its position from
 * pX and pY, its width from the cell and its height from the row. ExecuteText reads font, colour,
 * alignment, wrapping and rotation from the same JSON. When whiteSpace is "normal" it shrinks the
 * font through the two AutoSmall helpers until the text fits. Any error during drawing is logged
 * and not rethrown.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;
using FontStyle = System.Drawing.FontStyle;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements
{
    public class Paging : RenderElementBase
    {
        public override JObject ExecuteRender(Graphics g, JObject ja)
        {
            var content = ja["content"] == null ? "" : ja["content"].ToString();
            // Only "false", in any letter case, hides the page number.
            if (ja["show"]?.ToString().ToLower()=="false") return null;
            
            // Empty content draws nothing, not even a background.
            if (!string.IsNullOrEmpty(content))
            {
                // "#" becomes the current page and "&" the page total, so "# / &" on page 2 of 5
                // reads "2 / 5". The long placeholders contain neither character, so this first
                // pass leaves them intact for the second pass.
                content = content.Replace("#", PageEntity.CurrentTaskPageScript.ToString())
                    .Replace("&", PageEntity.CurrentTaskPageCount.ToString());
                
                content = content.Replace("$_pageNumber", PageEntity.CurrentTaskPageScript.ToString())
                    .Replace("$_totalPage", PageEntity.CurrentTaskPageCount.ToString());
                
                // A missing key counts as "0.0".
                var top = UnitTransform.StrDataTransToPrintUnit(ja["top"]?.ToString() ?? "0.0");
                var left = UnitTransform.StrDataTransToPrintUnit(ja["left"]?.ToString() ?? "0.0");
                var width = UnitTransform.StrDataTransToPrintUnit(ja["width"]?.ToString() ?? "0.0");
                var height = UnitTransform.StrDataTransToPrintUnit(ja["height"]?.ToString() ?? "0.0");

                left = PageEntity.OffsetX != 0 ? left + PageEntity.OffsetX : left;
                top = PageEntity.OffsetY != 0 ? top + PageEntity.OffsetY : top;

                ExecuteText(g, ja, content, left, top, width, height);
            }
            return null;
        }

        /// <summary>
        /// Unlike the positioned overload, this one reads no show, top, left or width keys. The
        /// position comes from pX and pY plus the page offset, and the width comes from tdWidth.
        /// </summary>
        public override void ExecuteRender(Graphics g, JObject ja, float pX, float pY, float trHeight, float tdWidth)
        {
            var content = ja["content"] == null ? "" : ja["content"].ToString();
            if (!string.IsNullOrEmpty(content))
            {
                content = content.Replace("#", PageEntity.CurrentTaskPageScript.ToString())
                    .Replace("&", PageEntity.CurrentTaskPageCount.ToString());
                
                content = content.Replace("$_pageNumber", PageEntity.CurrentTaskPageScript.ToString())
                    .Replace("$_totalPage", PageEntity.CurrentTaskPageCount.ToString());
                
                pX = PageEntity.OffsetX != 0 ? pX + PageEntity.OffsetX : pX;
                pY = PageEntity.OffsetY != 0 ? pY + PageEntity.OffsetY : pY;
                
                // The row height replaces the element height only when it is more than 3.1 larger.
                // With trHeight 20 and height 10, 16.9 > 10, so the height becomes 20. With
                // trHeight 12 and height 10, 8.9 is not above 10, so the height stays 10.
                var height = string.IsNullOrEmpty(ja["height"]?.ToString()) ? 0 : UnitTransform.StrDataTransToPrintUnit(ja["height"].ToString());
                if (trHeight - 3.1f > height) height = trHeight;
                
                ExecuteText(g, ja, content, pX, pY, tdWidth, height);
            }
        }

        protected void ExecuteText(Graphics g, JObject ja,string content, float left, float top, float width, float height)
        {
            try
            {
                var fontName = ja["fontName"] != null ? ja["fontName"].ToString() : "黑体";
                // A fontSize value that cannot be cast to float throws, and the catch at the end
                // of this method logs it.
                float fontspt = ja["fontSize"] == null ? 18f : (float)ja["fontSize"];

                var foreColor = ja["color"] != null ? ja["color"].ToString() : "#000000";
                // A non-blank foreColor takes precedence over color.
                if (!string.IsNullOrEmpty(ja["foreColor"]?.ToString().Trim()))
                {
                    foreColor = ja["foreColor"].ToString().Trim();
                }
                
                var alpha = ja["alpha"] != null ? ja["alpha"].ToString().Trim() : "255";
                var backgroundColor = ja["backgroundColor"] != null ? ja["backgroundColor"].ToString().Trim() : "#FFFFFF";
                
                var alignItem = ja["alignItem"] == null ? "center" : ja["alignItem"].ToString();
                var justifyContent = ja["justifyContent"] == null ? "center" : ja["justifyContent"].ToString();    
                
                var textAlign = ja["textAlign"]?.ToString();
                // textAlign is used only when justifyContent is missing or empty. "end" maps to
                // flex-end, "center" to center, and any other value to flex-start.
                if (string.IsNullOrEmpty(ja["justifyContent"]?.ToString()) && !string.IsNullOrEmpty(textAlign))
                {
                    switch (textAlign)
                    {
                        case "end":
                            justifyContent = "flex-end";
                            break;
                        case "center":
                            justifyContent = "center";
                            break;
                        default:
                            justifyContent = "flex-start";
                            break;
                    }
                }
                    
                var verticalAlign = ja["verticalAlign"]?.ToString();
                // verticalAlign is used only when alignItem is missing or empty. "bottom" maps to
                // flex-end, "middle" to center, and any other value to flex-start.
                if (string.IsNullOrEmpty(ja["alignItem"]?.ToString()) && !string.IsNullOrEmpty(verticalAlign))
                {
                    switch (verticalAlign)
                    {
                        case "bottom":
                            alignItem = "flex-end";
                            break;
                        case "middle":
                            alignItem = "center";
                            break;
                        default:
                            alignItem = "flex-start";
                            break;
                    }
                }

                //加粗 ja["fontWeight"]  值为 normal|bold|lighter|bolder|<number>
                var style = FontStyle.Regular;
                var fontWeight = ja["fontWeight"] != null ? ja["fontWeight"].ToString() : "normal";
                // Only "bold" gives a bold font; "bolder", "lighter" and numeric weights all
                // render regular.
                switch (fontWeight)
                {
                    case "normal":
                        style = FontStyle.Regular;
                        break;
                    case "bold":
                        style = FontStyle.Bold;
                        break;
                    default:
                        style = FontStyle.Regular;
                        break;
                }

                //斜体 ja["fontStyle"] 值为 normal|italic|oblique
                var fontStyle = ja["fontStyle"] != null ? ja["fontStyle"].ToString().Trim() : "normal";
                switch (fontStyle)
                {
                    case "italic":
                    case "oblique":
                        style |= FontStyle.Italic;
                        break;
                    case "normal":
                        break;
                }

                //下划线 ja["textDecoration"]  值为 none|underline|overline|line-through
                var textDecoration = ja["textDecoration"] != null ? ja["textDecoration"].ToString().Trim() : "none";
                // "overline" and any unlisted value leave the style unchanged.
                switch (textDecoration)
                {
                    case "none":
                        break;
                    case "underline":
                        style |= FontStyle.Underline;
                        break;
                    case "overline":
                        break;
                    case "line-through":
                        style |= FontStyle.Strikeout;
                        break;
                }

                // Sizes of 5 or more are reduced by 1.57, so 18 becomes 16.43, while 4 stays 4.
                var f = FontUtility.CreateFont(fontName, fontspt>=5 ? fontspt - 1.57f : fontspt, style);

                var fmtText = new StringFormat();
                switch (alignItem)
                {
                    case "flex-start":
                        fmtText.LineAlignment = StringAlignment.Near;
                        break;
                    case "flex-end":
                        fmtText.LineAlignment = StringAlignment.Far;
                        break;
                    default:
                        fmtText.LineAlignment = StringAlignment.Center;
                        break;
                }
                fmtText.FormatFlags = StringFormatFlags.NoClip;
                // Any other justifyContent value keeps StringFormat's default Near alignment.
                if (justifyContent == "flex-start")
                    fmtText.Alignment = StringAlignment.Near;
                else if (justifyContent == "center")
                    fmtText.Alignment = StringAlignment.Center;
                else if (justifyContent == "flex-end")
                    fmtText.Alignment = StringAlignment.Far;

                // alpha is the opacity (0 to 255) applied to foreColor. A value outside that range
                // makes Color.FromArgb throw, which the catch below logs.
                Brush bs = new SolidBrush(Color.FromArgb(Convert.ToInt32(alpha), ColorTranslator.FromHtml(foreColor)));

                var writingMode = ja["writingMode"] != null ? ja["writingMode"].ToString() : "lr";
                var whiteSpace = ja["whiteSpace"] != null ? ja["whiteSpace"].ToString() : "normal";
                // "tb" lays the text out vertically, with columns running from right to left.
                if (writingMode == "tb") fmtText.FormatFlags |= StringFormatFlags.DirectionVertical|StringFormatFlags.DirectionRightToLeft;
                var curHeight = height;
                var curWidth = width;
                // "pre-line" keeps the given box. "nowrap" and "pre-wrap" resize the box to the
                // measured text. "normal" and unknown values keep the box and shrink the font
                // instead.
                switch (whiteSpace)
                {
                    case "pre-line":
                        break;
                    case "nowrap":
                    case "pre-wrap":
                        switch (writingMode)
                        {
                            case "tb":
                                // Vertical text is measured with unlimited width and the given
                                // height, and the box width becomes the measured width.
                                var sz = new SizeF(float.MaxValue,height);
                                var sizeBs = g.MeasureString(content, f, sz, fmtText,out _,out _);
                                curWidth = sizeBs.Width;
                                break;
                            default:
                                // Horizontal text wraps at the truncated box width, and the box
                                // height becomes the measured height, which may be more or less
                                // than the height that was given.
                                var size = g.MeasureString(content, f, (int)width, fmtText);
                                curHeight = size.Height;
                                break;
                        }
                        break;
                    case "normal":
                    default:
                        switch (writingMode)
                        {
                            case "tb":
                                AutoSmallForVerticalText(ref f, content, width, height, g, style, fmtText);
                                break;
                            default:
                                AutoSmallForMulti(ref f, content, width, height, g, style, fmtText);
                                break;
                        }
                        break;
                }

                // The fill and the text use the possibly resized box.
                var rectStr = new RectangleF(left, top, curWidth, curHeight);
                var rotate = ja["rotate"] != null ? ja["rotate"].ToString() : "0";

                // Graphics.Transform returns a copy, so the rotation is built on it and assigned
                // back. The finally block undoes the rotation even if drawing throws, so later
                // elements are drawn unrotated.
                var saveMatrix = g.Transform;
                if (!string.IsNullOrEmpty(rotate) && rotate != "0")
                {
                    var angle = Convert.ToSingle(rotate);
                    // The pivot is the centre of the given box, not of the resized one.
                    saveMatrix.RotateAt(angle, new PointF(left + width / 2f, top + height / 2f));
                    g.Transform = saveMatrix;
                    try
                    {
                        // White, compared case-insensitively so "#ffffff" counts too, is treated
                        // as no background and skips the fill.
                        if (backgroundColor.ToUpper() != "#FFFFFF")
                            g.FillRectangle(new SolidBrush(ColorTranslator.FromHtml(backgroundColor)), rectStr);
                        g.DrawString(content, f, bs, rectStr, fmtText); //在指定位置并且方式绘制文本  
                    }
                    finally
                    {
                        saveMatrix.RotateAt(-angle, new PointF(left + width / 2f, top + height / 2f));
                        g.Transform = saveMatrix;
                    }
                }
                else
                {
                    if (backgroundColor.ToUpper() != "#FFFFFF")
                        g.FillRectangle(new SolidBrush(ColorTranslator.FromHtml(backgroundColor)), rectStr);
                    g.DrawString(content, f, bs, rectStr, fmtText); //在指定位置并且方式绘制文本  
                }
                fmtText.Dispose();
                f.Dispose();
                bs.Dispose();
            }
            catch (Exception ex)
            {
                // Only the log records the failure; the caller sees nothing.
                logger.Error("Item Render Error " + Environment.NewLine + ja.ToString() + Environment.NewLine +
                             ex.ToString());
            }
        }

        /// <summary>
        /// Reduces the font by 0.25 per step until the wrapped text height fits rectHeight, down
        /// to 0.25 at the least, as a non-positive size would make font creation throw.
        /// </summary>
        private void AutoSmallForMulti(ref Font f, string content, float rectWidth, float rectHeight, Graphics g,FontStyle style, StringFormat fmtText)
        {
            var Size = f.Size;
            var familyName = f.FontFamily.Name;
            var sizeLabel = g.MeasureString(content, f, (int)rectWidth, fmtText);//测量出字体的高度  
            // Starting at 16.43, each step takes off 0.25. The last sizes are 0.43 and then 0.18,
            // where the loop ends because 0.18 is not above 0.25. The measured width is truncated
            // to int, as in ExecuteText.
            while (sizeLabel.Height > rectHeight && Size > 0.25f)
            {//当字体的高度大于Label控件的高度时  
                f.Dispose();
                Size -= 0.25f;//以0.25的大小递减  
                f = FontUtility.CreateFont(familyName, Size,style);//根据递减的字体大小生成字体  
                sizeLabel = g.MeasureString(content, f, (int)rectWidth, fmtText);//再次测量文字的大小  
            }
        }
        
        /// <summary>
        /// The vertical counterpart of AutoSmallForMulti. Text is laid out in columns of rectHeight
        /// height with unlimited width, and the font shrinks by 0.25 per step until the measured
        /// width fits rectWidth or the size is no longer above 0.25.
        /// </summary>
        private void AutoSmallForVerticalText(ref Font f, string content, float rectWidth, float rectHeight, Graphics g,FontStyle style, StringFormat fmt)
        {
            var size = new SizeF(float.MaxValue, rectHeight);
            
            var Size = f.Size;
            var familyName = f.FontFamily.Name;
            var sizeLabel = g.MeasureString(content, f, size, fmt,out _,out _);//测量出字体的宽度  
            
            while (sizeLabel.Width > rectWidth && Size > 0.25f)
            {
                f.Dispose();
                Size -= 0.25f;
                f = FontUtility.CreateFont(familyName, Size,style);
                sizeLabel = g.MeasureString(content, f, size, fmt, out _,out _);
            }
        }
    }
}
