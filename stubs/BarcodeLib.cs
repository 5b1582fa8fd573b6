// Stand-in for the BarcodeLib package, which no registry here serves: the members that
// BarCodeUtile calls, drawing the bar code with ZXing.Net. Symbologies ZXing cannot write
// (PostNet, Code 11, Standard 2 of 5, Telepen, FIM, Pharmacode, UPC supplements) fall back to
// Code 128, the caller's own default.
using System.Drawing;
using System.Drawing.Imaging;
using ZXing;
using ZXing.Common;

namespace BarcodeLib
{
    public enum TYPE
    {
        UPCA, UPCE, UPC_SUPPLEMENTAL_2DIGIT, UPC_SUPPLEMENTAL_5DIGIT, EAN13, JAN13, EAN8, ITF14, Codabar, PostNet,
        BOOKLAND, CODE11, CODE39, CODE39Extended, CODE39_Mod43, CODE93, LOGMARS, MSI_Mod10, Interleaved2of5,
        Interleaved2of5_Mod10, Standard2of5, Standard2of5_Mod10, CODE128, CODE128A, CODE128B, CODE128C, TELEPEN, FIM,
        PHARMACODE
    }

    public enum LabelPositions
    {
        TOPLEFT, TOPCENTER, TOPRIGHT, BOTTOMLEFT, BOTTOMCENTER, BOTTOMRIGHT
    }

    public class Barcode
    {
        public Color BackColor { get; set; } = Color.White;

        public Color ForeColor { get; set; } = Color.Black;

        public RotateFlipType RotateFlipType { get; set; } = RotateFlipType.RotateNoneFlipNone;

        public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;

        public int Height { get; set; } = 150;

        public int Width { get; set; } = 300;

        public int BarWidth { get; set; } = 1;

        public bool IncludeLabel { get; set; }

        public LabelPositions LabelPosition { get; set; } = LabelPositions.BOTTOMCENTER;

        public double AspectRatio { get; set; } = 1.0;

        /// <summary>
        /// The bar code of data in a Width x Height image, with the label drawn where LabelPosition
        /// says, then rotated or flipped by RotateFlipType.
        /// </summary>
        public Image Encode(TYPE type, string data)
        {
            var font = new Font(FontFamily.GenericSansSerif, 10);
            int labelHeight = IncludeLabel ? font.Height : 0;
            var writer = new BarcodeWriter
            {
                Format = ToFormat(type),
                Options = new EncodingOptions { Width = Width, Height = Height - labelHeight, PureBarcode = true },
                Renderer = new ZXing.Rendering.BitmapRenderer { Foreground = ForeColor, Background = BackColor }
            };
            // A copy of ZXing's bitmap: RotateFlip on ZXing's own bitmap crashes libgdiplus.
            Bitmap bars;
            using (var written = writer.Write(data))
            {
                bars = new Bitmap(written);
            }
            var image = new Bitmap(bars.Width, bars.Height + labelHeight);
            bool top = LabelPosition == LabelPositions.TOPLEFT || LabelPosition == LabelPositions.TOPCENTER || LabelPosition == LabelPositions.TOPRIGHT;
            using (var g = Graphics.FromImage(image))
            using (var brush = new SolidBrush(ForeColor))
            {
                g.Clear(BackColor);
                g.DrawImage(bars, 0, top ? labelHeight : 0, bars.Width, bars.Height);
                if (IncludeLabel)
                {
                    var format = new StringFormat
                    {
                        Alignment = LabelPosition.ToString().EndsWith("LEFT") ? StringAlignment.Near
                            : LabelPosition.ToString().EndsWith("RIGHT") ? StringAlignment.Far : StringAlignment.Center
                    };
                    g.DrawString(data, font, brush, new RectangleF(0, top ? 0 : bars.Height, image.Width, labelHeight), format);
                }
            }
            bars.Dispose();
            image.RotateFlip(RotateFlipType);
            return image;
        }

        private static BarcodeFormat ToFormat(TYPE type)
        {
            switch (type)
            {
                case TYPE.UPCA: return BarcodeFormat.UPC_A;
                case TYPE.UPCE: return BarcodeFormat.UPC_E;
                case TYPE.EAN13:
                case TYPE.JAN13:
                case TYPE.BOOKLAND: return BarcodeFormat.EAN_13;
                case TYPE.EAN8: return BarcodeFormat.EAN_8;
                case TYPE.ITF14:
                case TYPE.Interleaved2of5:
                case TYPE.Interleaved2of5_Mod10: return BarcodeFormat.ITF;
                case TYPE.Codabar: return BarcodeFormat.CODABAR;
                case TYPE.CODE39:
                case TYPE.CODE39Extended:
                case TYPE.CODE39_Mod43:
                case TYPE.LOGMARS: return BarcodeFormat.CODE_39;
                case TYPE.CODE93: return BarcodeFormat.CODE_93;
                case TYPE.MSI_Mod10: return BarcodeFormat.MSI;
                default: return BarcodeFormat.CODE_128;
            }
        }
    }
}
