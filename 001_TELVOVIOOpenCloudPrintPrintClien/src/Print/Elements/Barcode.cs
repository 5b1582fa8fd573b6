/*
 * Draws a barcode image into an element's rectangle. The content, symbology, label settings and
 * box size go to BarCodeUtile, which builds a bitmap; the bitmap may then be rotated and is
 * stretched into the offset rectangle. If anything fails after the early checks, the raw content
 * is printed as small centred text in the same box and the exception is rethrown, so the caller
 * still sees the failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;
using Newtonsoft.Json.Linq;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements
{
    class Barcode : RenderElementBase
    {
        public override JObject ExecuteRender(Graphics g, JObject ja)
        {
            var _content = ja["content"] == null ? "" : ja["content"].ToString();
            if (string.IsNullOrEmpty(_content) || ja["show"]?.ToString().ToLower() == "false")
                return null;

            // These are declared outside the try so the fallback text in the catch can use
            // whatever geometry was computed before the failure; values not reached stay 0.
            float _top = 0f; float _left = 0f; float _width = 0f; float _height = 0f;
            try
            {
                _top = Common.UnitTransform.StrDataTransToPrintUnit(ja["top"]?.ToString() ?? "0.0");
                _left = Common.UnitTransform.StrDataTransToPrintUnit(ja["left"]?.ToString() ?? "0.0");
                _width = Common.UnitTransform.StrDataTransToPrintUnit(ja["width"]?.ToString() ?? "0.0");
                _height = Common.UnitTransform.StrDataTransToPrintUnit(ja["height"]?.ToString() ?? "0.0");

                _left = PageEntity.OffsetX != 0 ? _left + PageEntity.OffsetX : _left;
                _top = PageEntity.OffsetY != 0 ? _top + PageEntity.OffsetY : _top;

                if (!string.IsNullOrEmpty(_content))
                {
                    // Defaults are CODE128 symbology, label text off, and the label at
                    // BottomCenter.
                    var _format = ja["format"] == null ? "CODE128" : ja["format"].ToString();
                    string _margin = "1";
                    string _fontSize = "2";
                    string _isText = ja["isText"] == null ? "false" : ja["isText"].ToString();
                    string _labelLocation = ja["labelLocation"] == null ? "BottomCenter" : ja["labelLocation"].ToString();
                    string _picRatio = CachUtile.GetValue("picRatio");
                    if (string.IsNullOrEmpty(_picRatio))
                    {
                        _picRatio = "1";
                    }
                    string _rotate = ja["rotate"] != null ? ja["rotate"].ToString() : string.Empty;

                    #region 内置  barCode utile
                    // _margin and _fontSize go in as the bar width and the aspect ratio.
                    Bitmap temp = BarCodeUtile.GetBarcodeForLib(
                        _content,
                        RotateFlipType.RotateNoneFlipNone,
                        (int)_width,
                        (int)_height,
                        _format,
                        _margin,
                        _fontSize,
                        _isText,
                        _labelLocation);
                    // Only "90deg", "180deg" and "270deg" rotate; an empty or other value leaves
                    // the bitmap as built. The bitmap was built at width by height before
                    // rotating, so a 90 or 270 turn swaps its sides, and DrawImage then stretches
                    // it back into the unrotated box.
                    if (BarCodeRotateDict.ContainsKey(_rotate))
                    {
                        temp.RotateFlip(BarCodeRotateDict[_rotate]);
                    }
                    // The bitmap was requested at sizes truncated to whole numbers (57.9 becomes
                    // 57), but it is drawn at the exact float size.
                    g.DrawImage(temp, _left, _top, _width, _height);
                    temp.Dispose();
                    #endregion
      


                }
            }
            catch (Exception er)
            {
                // Fallback: the content is drawn as plain text in a fixed 6-point font, centred
                // both ways, and then the original exception propagates.
                StringFormat format = new StringFormat();
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                RectangleF myRectangle = new RectangleF(_left, _top, _width, _height);
                g.DrawString(_content, new Font("黑体", 6), new SolidBrush(Color.Black), myRectangle, format);
                throw;
            }
            return null;
        }

        public override void ExecuteRender(Graphics g, JObject ja, float pX, float pY, float trHeight, float tdWidth)
        {
            throw new NotSupportedException("Cell rendering is not supported by this element.");
        }

        /// <summary>
        /// Maps the JSON rotate strings to GDI+ rotation types. Keys must match exactly, so "90"
        /// without "deg" is not found.
        /// </summary>
        Dictionary<string, RotateFlipType> BarCodeRotateDict = new Dictionary<string, RotateFlipType>()
        {
            {"90deg",RotateFlipType.Rotate90FlipNone },
            {"180deg",RotateFlipType.Rotate180FlipNone },
            {"270deg",RotateFlipType.Rotate270FlipNone }
        };
    }
}
