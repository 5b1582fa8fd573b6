/*
 * Renders barcodes and QR codes as bitmaps through three libraries: BarcodeLib for linear barcodes
 * configured from string options, the ThoughtWorks encoder and ZXing.Net for QR codes, and
 * ZXing.Net again for Code 128 and for reading QR images back to text. GetBarcodeForLib parses its
 * string arguments into numbers, a flag and enums, mapping names through ParseEncodeType and
 * ParseLabelPosition, then calls BarcodeLib's Encode. The ZXing writers swallow exceptions and
 * return null, while the other paths let exceptions reach the caller.
 */
using BarcodeLib;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using ThoughtWorks.QRCode.Codec;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;
using Bitmap = System.Drawing.Bitmap;

namespace TELVOVIO.OpenCloudPrint.Common.Utiles {
    public class BarCodeUtile {
        /// <summary>
        /// Example: barWidth "2", aspectRatio "1.5", generateLabel "true" and labelLocation
        /// "TopLeft" give bar width 2, ratio 1.5 and a label at the top left.
        /// </summary>
        public static Bitmap GetBarcodeForLib(string text, RotateFlipType rotateFlipType,
            int width, int height, string encodeType = "CODE128",
            string barWidth = "1", string aspectRatio = "1.00", string generateLabel = "false", string labelLocation = "BottomCenter") {
            int iBarWidth = 1;
            // TryParse writes 0 when the text is not an integer, replacing the initial 1; the
            // check that follows turns 0 back into 1, but a negative value passes through
            // unchanged.
            int.TryParse(barWidth, out iBarWidth);
            //避免线条过粗或者为0
            if (iBarWidth == 0)
                iBarWidth = 1;

            //设置线条和区域宽度和高度比，避免条码超出区域打印不出来
            double dAspectRatio = 1.0;
            // A non-numeric aspectRatio leaves 0.0 here, not 1.0, because TryParse overwrites the
            // initial value on failure.
            double.TryParse(aspectRatio, out dAspectRatio);
            //是否生成数字
            bool isGenerateLabel = false;
            // bool.TryParse accepts "true" or "false" in any letter case; anything else gives
            // false, so no label is drawn.
            bool.TryParse(generateLabel, out isGenerateLabel);

            //生成条码图片
            Barcode b = new BarcodeLib.Barcode();

            b.BackColor = Color.White;
            b.ForeColor = Color.Black;
            b.RotateFlipType = rotateFlipType;
            b.ImageFormat = ImageFormat.Png;
            b.Height = height;
            b.Width = width;

            //不同行宽
            b.BarWidth = iBarWidth;

            // IncludeLabel and LabelPosition are set only when a label is wanted; otherwise
            // BarcodeLib's own defaults apply.
            if (isGenerateLabel) {

                b.IncludeLabel = isGenerateLabel;

                b.LabelPosition = ParseLabelPosition(labelLocation);
            }

            //条码中的线条与区域的高/宽比
            b.AspectRatio = dAspectRatio;


            // Exceptions from Encode, such as for text the chosen symbology cannot hold, are not
            // caught here; the result is copied into a new Bitmap to match the return type.
            Image image = b.Encode(ParseEncodeType(encodeType), text);
            return new Bitmap(image);
        }

        private static TYPE ParseEncodeType(string encodeType) {
            TYPE encoder = TYPE.CODE128;

            // Matching trims and lowercases, so " EAN13 " selects EAN13; an unlisted or empty name
            // falls back to CODE128, and a null name throws NullReferenceException.
            switch (encodeType.Trim().ToLower()) {
                case "upca":
                    encoder = TYPE.UPCA;
                    break;
                case "upce":
                    encoder = TYPE.UPCE;
                    break;
                case "upc_supplemental_2digit":
                    encoder = TYPE.UPC_SUPPLEMENTAL_2DIGIT;
                    break;
                case "upc_supplemental_5digit":
                    encoder = TYPE.UPC_SUPPLEMENTAL_5DIGIT;
                    break;
                case "ean13":
                    encoder = TYPE.EAN13;
                    break;
                case "jan13":
                    encoder = TYPE.JAN13;
                    break;
                case "ean8":
                    encoder = TYPE.EAN8;
                    break;
                case "itf14":
                    encoder = TYPE.ITF14;
                    break;
                case "codabar":
                    encoder = TYPE.Codabar;
                    break;
                case "postnet":
                    encoder = TYPE.PostNet;
                    break;
                case "bookland":
                    encoder = TYPE.BOOKLAND;
                    break;
                case "code11":
                    encoder = TYPE.CODE11;
                    break;
                case "code39":
                    encoder = TYPE.CODE39;
                    break;
                case "code39extended":
                    encoder = TYPE.CODE39Extended;
                    break;
                case "code39_mod43":
                    encoder = TYPE.CODE39_Mod43;
                    break;
                case "code93":
                    encoder = TYPE.CODE93;
                    break;
                case "logmars":
                    encoder = TYPE.LOGMARS;
                    break;
                case "msi_mod10":
                    encoder = TYPE.MSI_Mod10;
                    break;
                case "interleaved2of5":
                    encoder = TYPE.Interleaved2of5;
                    break;
                case "interleaved2of5_mod10":
                    encoder = TYPE.Interleaved2of5_Mod10;
                    break;
                case "standard2of5":
                    encoder = TYPE.Standard2of5;
                    break;
                case "standard2of5_mod10":
                    encoder = TYPE.Standard2of5_Mod10;
                    break;
                case "code128":
                    encoder = TYPE.CODE128;
                    break;
                case "code128a":
                    encoder = TYPE.CODE128A;
                    break;
                case "code128b":
                    encoder = TYPE.CODE128B;
                    break;
                case "code128c":
                    encoder = TYPE.CODE128C;
                    break;
                case "telepen":
                    encoder = TYPE.TELEPEN;
                    break;
                case "fim":
                    encoder = TYPE.FIM;
                    break;
                case "pharmacode":
                    encoder = TYPE.PHARMACODE;
                    break;
                default:
                    encoder = TYPE.CODE128;
                    break;
            }

            return encoder;
        }

        private static LabelPositions ParseLabelPosition(string labelLocation) {
            LabelPositions ret = LabelPositions.BOTTOMCENTER;
            // Same trim-and-lowercase matching; an unknown name gives BOTTOMCENTER.
            switch (labelLocation.Trim().ToLower()) {
                case "bottomcenter":
                    ret = LabelPositions.BOTTOMCENTER;
                    break;
                case "bottomleft":
                    ret = LabelPositions.BOTTOMLEFT;
                    break;
                case "bottomright":
                    ret = LabelPositions.BOTTOMRIGHT;
                    break;
                case "topcenter":
                    ret = LabelPositions.TOPCENTER;
                    break;
                case "topleft":
                    ret = LabelPositions.TOPLEFT;
                    break;
                case "topright":
                    ret = LabelPositions.TOPRIGHT;
                    break;
                default:
                    ret = LabelPositions.BOTTOMCENTER;
                    break;
            }
            return ret;
        }

        #region 生成二维码------------------------------------------------------------
        /// <summary>
        /// 生成二维码
        /// </summary>
        /// <param name="strMessage">二维码中包含的文本信息</param>
        /// <param name="size">二维码大小</param>
        /// <returns></returns>
        public static Bitmap Create_ImgCode(string strMessage, int size) {
            // QRCodeScale takes the size argument and sets how many pixels each module is drawn
            // with, so the image size also grows with the amount of text.
            QRCodeEncoder qrCodeEncoder = new QRCodeEncoder();
            // BYTE mode together with the UTF-8 encoding passed to Encode lets non-ASCII text be
            // stored.
            qrCodeEncoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.BYTE;
            qrCodeEncoder.QRCodeScale = size;
            //该属性控制着二维码的容量，具体级别及对应容量可以参照：http://zh.wikipedia.org/wiki/QR码
            qrCodeEncoder.QRCodeVersion = 0;
            qrCodeEncoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.M;         //设置二维码条码的容错级别
            //利用Message生成二维码图片
            Bitmap imgBarCode = qrCodeEncoder.Encode(strMessage, System.Text.Encoding.UTF8);
            return imgBarCode;
        }
        #endregion

        public static Bitmap GetQRCodeByZXingNet(string strMessage, int width, int height) {
            Bitmap bitmap = null;
            try {
                // Any exception while building or rendering the code is swallowed and null is
                // returned, so callers must check the result.
                BarcodeWriter writer = new BarcodeWriter();
                writer.Format = BarcodeFormat.QR_CODE;             //设置格式为 二维码 QR_CODE 条码 CODE_128
                writer.Options.Hints.Add(EncodeHintType.CHARACTER_SET, "UTF-8");
                writer.Options.Hints.Add(EncodeHintType.ERROR_CORRECTION, ErrorCorrectionLevel.H);   //一定要设置为H,设置Zebar打印机才能正常打印

                // Width and height are the requested image size in pixels; Margin 0 removes the
                // quiet zone around the symbol.
                writer.Options.Height = height;
                writer.Options.Width = width;
                writer.Options.Margin = 0;

                BitMatrix matrix = writer.Encode(strMessage);

                bitmap = writer.Write(matrix);

            } catch (Exception) {

            }
            return bitmap;
        }

        public static Bitmap GetBarCodeByZXingNet(string strMessage, int width, int height) {
            Bitmap bitmap = null;
            try {
                BarcodeWriter writer = new BarcodeWriter();
                // Same setup as GetQRCodeByZXingNet but with CODE_128; text that Code 128 cannot
                // encode makes the writer throw, and the catch turns that into a null result.
                writer.Format = BarcodeFormat.CODE_128;             //设置格式为 二维码 QR_CODE 条码 CODE_128
                writer.Options.Hints.Add(EncodeHintType.CHARACTER_SET, "UTF-8");
                writer.Options.Hints.Add(EncodeHintType.ERROR_CORRECTION, ErrorCorrectionLevel.H);   //一定要设置为H,设置Zebar打印机才能正常打印

                writer.Options.Height = height;
                // 1600 pixels are added to the requested width, e.g. 400 becomes 2000.
                writer.Options.Width = width + 1600;
                writer.Options.Margin = 0;

                BitMatrix matrix = writer.Encode(strMessage);

                bitmap = writer.Write(matrix);

            } catch (Exception) {

            }
            return bitmap;
        }
        /// <summary>
        /// 解码二维码
        /// </summary>
        /// <param name="barcodeBitmap">二维码图片</param>
        /// <returns></returns>
        private string DecodeQrCode(Bitmap barcodeBitmap) {
            BarcodeReader reader = new BarcodeReader();

            reader.Options.CharacterSet = "UTF-8";

            // Decode returns null when no code is found, which becomes a null string here.
            var result = reader.Decode(barcodeBitmap);
            return result == null ? null : result.Text;
        }
    }
}
