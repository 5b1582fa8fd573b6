/*
 * Checks that each barcode and QR helper draws an image that ZXing reads back to the exact input
 * text. This includes Chinese text and a rotated EAN-13 barcode with a label.
 */
using System.Drawing;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using Xunit;
using ZXing;

namespace TELVOVIO.OpenCloudPrint.Tests.Common
{
    public class BarCodeTests
    {
        internal static string Decode(Bitmap image, BarcodeFormat format)
        {
            // AutoRotate and TryHarder let the reader find a code drawn sideways. Allowing only
            // the expected format means a wrong symbology gives no result, so Text is null and the
            // Equal fails.
            var reader = new BarcodeReader { AutoRotate = true };
            reader.Options.TryHarder = true;
            // UTF-8 is needed so the Chinese QR payloads decode to the same string they were built
            // from.
            reader.Options.CharacterSet = "UTF-8";
            reader.Options.PossibleFormats = new[] { format };
            return reader.Decode(image)?.Text;
        }

        [Fact]
        public void BarcodeAndQrCodeDecodeBackToTheirText()
        {
            Assert.Equal("JD0012345678", Decode(BarCodeUtile.GetBarcodeForLib("JD0012345678", RotateFlipType.RotateNoneFlipNone, 400, 120), BarcodeFormat.CODE_128));
            Assert.Equal("订单 No.42", Decode(BarCodeUtile.Create_ImgCode("订单 No.42", 4), BarcodeFormat.QR_CODE));
            Assert.Equal("Hello QR 你好", Decode(BarCodeUtile.GetQRCodeByZXingNet("Hello QR 你好", 200, 200), BarcodeFormat.QR_CODE));
        }

        [Fact]
        public void RotatedBarcodeWithLabelKeepsItsText()
        {
            var image = BarCodeUtile.GetBarcodeForLib("4006381333931", RotateFlipType.Rotate90FlipNone, 300, 120, "ean13", "2", "1.00", "true", "TopLeft");
            // A 90-degree turn swaps the sides, so a 300 by 120 request coming out taller than
            // wide shows the rotation was applied.
            Assert.True(image.Height > image.Width);
            Assert.Equal("4006381333931", Decode(image, BarcodeFormat.EAN_13));
        }
    }
}
