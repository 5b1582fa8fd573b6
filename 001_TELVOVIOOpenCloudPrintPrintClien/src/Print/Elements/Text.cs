/*
 * Draws one text element of a print template from its JSON. Position, border, colors, font and
 * alignment are read with defaults, the page offset is added, and GDI+ draws the string into the
 * element's box, rotated about the box center when requested. Markup content, empty or hidden
 * elements and two marker strings draw nothing, and every path returns null. The whiteSpace value
 * decides whether the box grows to fit the text or the font shrinks to fit the box. Any exception
 * is logged together with the element JSON and is not rethrown.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Drawing;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;
using System.Windows.Forms.VisualStyles;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements
{
    public class Text : RenderElementBase
    {
        public override JObject ExecuteRender(Graphics g, JObject ja)
        {
            try
            {
                // A missing content key becomes the empty string, which the check below treats as
                // nothing to draw.
                string content = ja["content"] == null ? "" : ja["content"].ToString();

                #region 处理局部数据
                //过滤div table局部数据的问题
                bool hasMarkup = content.Contains("<div") || content.Contains("</table>") || content.Contains("</div>");
                // Content holding div or table markup is skipped entirely rather than drawn as
                // literal text.
                if (hasMarkup)
                {
                    return null;
                }

                // The show value is compared in lower case, so "False" also hides the element. Any
                // other value, or no key at all, lets it draw.
                if (string.IsNullOrEmpty(content) || ja["show"]?.ToString().ToLower() == "false")
                {
                    return null;
                }
                #endregion

                #region 处理位置数据
                // A missing key reads as "0.0", so an element with no box data gets zero size at
                // the origin.
                float top = UnitTransform.StrDataTransToPrintUnit(ja["top"]?.ToString() ?? "0.0");
                float left = UnitTransform.StrDataTransToPrintUnit(ja["left"]?.ToString() ?? "0.0");
                float width = UnitTransform.StrDataTransToPrintUnit(ja["width"]?.ToString() ?? "0.0");
                float height = UnitTransform.StrDataTransToPrintUnit(ja["height"]?.ToString() ?? "0.0");
                #endregion
                #region 处理文本边框
                string border = ja["border"] == null ? "" : ja["border"]?.ToString();
                // Only the first space-separated token is used, as the pen width. The rest of the
                // value is ignored, and the border is always drawn black.
                string[] borders = border.Split(' ');
                bool showBorder = false;
                float borderWidth = 1;
                if (borders[0] != "none" && !string.IsNullOrEmpty(borders[0]))
                {
                    showBorder = true;
                    // If the width fails to convert, the error is logged and the border is still
                    // drawn, at width 1.
                    try
                    {
                        borderWidth = UnitTransform.StrDataTransToPrintUnit(borders[0]);
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Text border width data error:" + ex.Message);
                    }
                }
                #endregion

                // The nonzero test gives the same result as a plain addition; it just adds the
                // page offset.
                left = PageEntity.OffsetX != 0 ? left + PageEntity.OffsetX : left;
                top = PageEntity.OffsetY != 0 ? top + PageEntity.OffsetY : top;

                if (content.Contains("$printtime"))
                {
                    // Every occurrence is replaced with the local time, to the millisecond, taken
                    // when this element is drawn.
                    content = content.Replace("$printtime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                }
                if (content.Equals("到付"))
                {
                    content = "到付";
                }
                // These two marker contents hide the element. They are checked after the
                // $printtime replacement.
                if (content.Equals("payTypeInvisible"))
                {
                    return null;
                }
                if (content.Contains("parentWaybillCodeInvisible:"))
                {
                    return null;
                }

                #region 解析所有的样式
                //解析所有的样式
                string fontName = ja["fontName"] != null ? ja["fontName"].ToString() : "黑体";
                // The float cast throws for a non-numeric token; the outer catch logs it and the
                // element is not drawn. The default of 18 is created as 16.43 by the 1.57
                // reduction below.
                float fontSize = ja["fontSize"] == null ? 18 : (float)ja["fontSize"];
                string color = ja["color"] != null ? ja["color"].ToString() : "#000000";
                // A non-blank foreColor overrides color.
                if (!string.IsNullOrEmpty(ja["foreColor"]?.ToString().Trim()))
                {
                    color = ja["foreColor"].ToString().Trim();
                }
                // This text goes through Convert.ToInt32 when the brush is made, so it must be an
                // integer from 0 to 255. Otherwise Color.FromArgb throws and the element is
                // skipped.
                string alpha = ja["alpha"] != null ? ja["alpha"].ToString().Trim() : "255";  //透明样式 100
                // White, compared without regard to case, means no fill is drawn; any other color
                // fills the box behind the text.
                string backColor = ja["backgroundColor"] != null ? ja["backgroundColor"].ToString().Trim() : "#FFFFFF";

                //模版2020版本 大头笔反黑代码混过
                if (content == "柜")
                {
                    // Content of exactly this character prints white on black.
                    backColor = "#000000";
                    color = "#FFFFFF";
                }

                // With neither alignment key nor a fallback below, text is centered both ways.
                string alignItem = ja["alignItem"] == null ? "center" : ja["alignItem"].ToString();
                string justifyContent = ja["justifyContent"] == null ? "center" : ja["justifyContent"].ToString();
                string textAlign = ja["textAlign"]?.ToString();
                // textAlign is used only when justifyContent is missing or empty. "end" maps to
                // flex-end and "center" to center; any other value goes to flex-start, so "right"
                // aligns left.
                if (string.IsNullOrEmpty(ja["justifyContent"]?.ToString()) && !string.IsNullOrEmpty(textAlign))
                {
                    switch (textAlign)
                    {
                        case "end": justifyContent = "flex-end"; break;
                        case "center": justifyContent = "center"; break;
                        default: justifyContent = "flex-start"; break;
                    }
                }
                string verticalAlign = ja["verticalAlign"]?.ToString();
                // The same fallback applies vertically: "bottom" maps to flex-end, "middle" to
                // center, and "top" or anything else to flex-start.
                if (string.IsNullOrEmpty(ja["alignItem"]?.ToString()) && !string.IsNullOrEmpty(verticalAlign))
                {
                    switch (verticalAlign)
                    {
                        case "bottom": alignItem = "flex-end"; break;
                        case "middle": alignItem = "center"; break;
                        default: alignItem = "flex-start"; break;
                    }
                }
                FontStyle fontStyle = FontStyle.Regular;
                string fontWeight = ja["fontWeight"] != null ? ja["fontWeight"].ToString() : "normal";
                // Only the exact text "bold" gives a bold font, so numeric weights such as "700"
                // draw regular.
                switch (fontWeight)
                {
                    case "normal": fontStyle = FontStyle.Regular; break;
                    case "bold": fontStyle = FontStyle.Bold; break;
                    case "lighter": fontStyle = FontStyle.Regular; break;
                    default: fontStyle = FontStyle.Regular; break;
                }
                string fontstyle = ja["fontStyle"] != null ? ja["fontStyle"].ToString().Trim() : "normal";
                // Italic is combined with the weight, so bold italic is possible.
                switch (fontstyle)
                {
                    case "normal": break;
                    case "italic":
                    case "oblique":
                        fontStyle |= FontStyle.Italic;
                        break;
                }

                string textDecoration = ja["textDecoration"] != null ? ja["textDecoration"].ToString().Trim() : "none";
                //FontStyle.Strikeout, FontStyle.Underline 
                switch (textDecoration)
                {
                    case "none": break;
                    // GDI+ fonts have no overline style, so this value draws plain text.
                    case "overline": break;
                    case "line-through":
                        fontStyle |= FontStyle.Strikeout;
                        break;
                    case "underline":
                        fontStyle |= FontStyle.Underline;
                        break;
                }
                //目前针对打印机缩小1.57
                Font f = TELVOVIO.OpenCloudPrint.Common.Utiles.FontUtility.CreateFont(fontName, fontSize >= 5 ? fontSize - 1.57f : fontSize, fontStyle);
                #endregion

                #region 创建字符串格式对象fmtText
                StringFormat fmtText = new StringFormat();
                // alignItem sets the vertical placement within the box; an unknown value centers.
                switch (alignItem)
                {
                    case "flex-start": fmtText.LineAlignment = StringAlignment.Near; break;
                    case "flex-end": fmtText.LineAlignment = StringAlignment.Far; break;
                    case "center": fmtText.LineAlignment = StringAlignment.Center; break;
                    default: fmtText.LineAlignment = StringAlignment.Center; break;
                }
                // NoClip lets text that overflows the box draw outside it instead of being cut
                // off.
                fmtText.FormatFlags = StringFormatFlags.NoClip;
                // An unmatched justifyContent such as "space-between" leaves Alignment at
                // StringFormat's default, Near.
                if ("flex-start" == justifyContent)
                {
                    fmtText.Alignment = StringAlignment.Near;
                }
                else if ("center" == justifyContent)
                {
                    fmtText.Alignment = StringAlignment.Center;
                }
                else if ("flex-end" == justifyContent)
                {
                    fmtText.Alignment = StringAlignment.Far;
                }
                SolidBrush brush = new SolidBrush(Color.FromArgb(Convert.ToInt32(alpha), System.Drawing.ColorTranslator.FromHtml(color)));
                var writingMode = ja["writingMode"] != null ? ja["writingMode"].ToString() : "lr";
                var whiteSpace = ja["whiteSpace"] != null ? ja["whiteSpace"].ToString() : "normal";

                // Together, the two flags lay characters in top-to-bottom columns, with the first
                // column on the right.
                if (writingMode == "tb")
                {
                    //设置文本竖排
                    //vertical 单纯竖排字符 单个字符自身不旋转， tb  纵向排版 同时支持单个文本先横排。从左到右旋转90度，pageContent是没有设置tb 使用了text-orientation: upright 问题
                    fmtText.FormatFlags = fmtText.FormatFlags | StringFormatFlags.DirectionVertical| StringFormatFlags.DirectionRightToLeft;
                }

                float rectHeigh = height;
                float rectWidth = width;
                switch (whiteSpace)
                {
                    // These two modes keep the font and resize the box. For tb, the width becomes
                    // the measured column span at the box height. Otherwise the height becomes the
                    // wrapped height at the width truncated to an int, so 99.7 wraps at 99.
                    case "nowrap":
                    case "pre-wrap":
                        switch (writingMode)
                        {
                            case "tb":
                                {
                                    SizeF size = new SizeF(float.MaxValue, height);; int charFit, charFitLine;
                                    SizeF txtSize= g.MeasureString(content, f, size, fmtText, out charFit, out charFitLine);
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
                    // pre-line keeps both the given box and the font size.
                    case "pre-line":
                        break;
                    // compress-wrap, normal and any unknown value keep the box and shrink the font
                    // through a helper that replaces f.
                    case "compress-wrap":
                    default:
                        switch (writingMode)
                        {
                            case "tb": AutoSmallForVerticalText(ref f, content, width, height, g, fontStyle, fmtText); break;
                            default: AutoSmallForMulti(ref f, content, width, height, g, fontStyle, fmtText); break;
                        }
                        break;
                }
                RectangleF drawRect = new RectangleF(left, top, rectWidth, rectHeigh);
                #endregion

                #region 绘制文本
                // The angle is in degrees and is parsed by Convert.ToSingle using the current
                // culture.
                var rotate = ja["rotate"] != null ? ja["rotate"].ToString() : "0";
                //获取绘图参数GDI
                var mxCurrent = g.Transform;

                // An empty value or "0" skips all transform changes.
                if (!string.IsNullOrEmpty(rotate) && rotate != "0")
                {
                    System.Single angle = Convert.ToSingle(rotate);
                    // The pivot is the center of the element's original box, not of a box resized
                    // above.
                    mxCurrent.RotateAt(angle, new PointF(left + width / 2, top + height / 2));
                    // Graphics.Transform returns a copy of the matrix, so the rotated copy must be
                    // assigned back before it takes effect.
                    g.Transform = mxCurrent;
                    try
                    {
                        if (backColor.ToUpper() != "#FFFFFF")
                        {
                            // The background is filled first and the border drawn last, so text
                            // lies over the fill and the border lies over both.
                            using (var backBrush = new SolidBrush(ColorTranslator.FromHtml(backColor))) g.FillRectangle(backBrush, drawRect);
                        }
                        g.DrawString(content, f, brush, drawRect, fmtText);
                        if (showBorder)
                        {
                            using (var borderPen = new Pen(Color.Black, borderWidth)) g.DrawRectangle(borderPen, drawRect.X, drawRect.Y, drawRect.Width, drawRect.Height);
                        }
                    }
                    finally
                    {
                        // Rotating back by the same angle about the same point returns the
                        // transform to its earlier state, so later elements are not rotated, also
                        // when drawing this one failed.
                        mxCurrent.RotateAt(-angle, new PointF(left + width / 2, top + height / 2));
                        g.Transform = mxCurrent;
                    }
                }
                else
                {
                    if (backColor.ToUpper() != "#FFFFFF")
                    {
                        using (var backBrush = new SolidBrush(ColorTranslator.FromHtml(backColor))) g.FillRectangle(backBrush, drawRect);
                    }
                    g.DrawString(content, f, brush, drawRect, fmtText);
                    if (showBorder)
                    {
                        using (var borderPen = new Pen(Color.Black, borderWidth)) g.DrawRectangle(borderPen, drawRect.X, drawRect.Y, drawRect.Width, drawRect.Height);
                    }
                }

                brush.Dispose();
                fmtText.Dispose();
                // f may be the font a shrink helper created, which is the one still to be
                // released.
                f.Dispose();
                #endregion
            }
            catch (Exception ex)
            {
                // The full element JSON is logged with the exception to identify the failing
                // element; the error does not reach the caller.
                logger.Error("Item Render Error " + System.Environment.NewLine + ja + System.Environment.NewLine + ex);
            }
            return null;
        }

        /// <summary>
        /// Draws nothing, so a text element passed through the table-cell overload produces no
        /// output.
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
        private void AutoSmallForMulti(ref Font f, string content, float rectWidth, float rectHeight, Graphics g, FontStyle style, StringFormat fmtText)
        {
            // Shrinks the font in steps of 0.25 until the wrapped text height fits rectHeight. The
            // old font is disposed and f is replaced, so the caller must use the returned font. It
            // stops at 0.25, as a non-positive size would make font creation throw. For example,
            // 16.43 takes 4 steps to reach 15.43.
            float oldFontSize = f.Size;
            string familyName = f.FontFamily.Name;
            // The wrap width is truncated to an int, the same way as in the pre-wrap measurement
            // above.
            float slectHeight = g.MeasureString(content, f, (int)rectWidth, fmtText).Height;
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
            // The layout box has unlimited width and the element's height, so columns break at the
            // box height and the measured width is the total span of all columns. The font shrinks
            // in steps of 0.25 until that span is no wider than rectWidth, or the size falls to
            // 0.25 or below.
            SizeF sizef = new SizeF(float.MaxValue, rectHeight); int charFit, charFitLine;
            float oldFontSize = f.Size;
            string familyName = f.FontFamily.Name;
            var srcfWidth = g.MeasureString(content, f, sizef, fmt, out charFit, out charFitLine).Width;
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
