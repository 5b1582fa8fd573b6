using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// Length units. Templates give lengths in px, with or without the "px" suffix, and one px is
    /// one print unit, a hundredth of an inch (the unit of PaperSize, margins and the printer's
    /// Graphics; a preview image has one pixel a print unit).
    /// </summary>
    public static class UnitTransform
    {
        /// <summary>
        /// A template length in print units; null or empty is 0.
        /// </summary>
        public static float StrDataTransToPrintUnit(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0f;
            }
            var number = value.Trim();
            if (number.EndsWith("px", System.StringComparison.OrdinalIgnoreCase))
            {
                number = number.Substring(0, number.Length - 2);
            }
            return float.Parse(number, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A length in inches: unit "mm" for millimetres, "in" for inches, anything else (such as
        /// "") for a template length.
        /// </summary>
        public static float StrDataTransToInch(string value, string unit)
        {
            var number = StrDataTransToPrintUnit(value);
            switch (unit?.Trim().ToLower())
            {
                case "mm":
                    return number / 25.4f;
                case "in":
                    return number;
                default:
                    return number / 100f;
            }
        }

        /// <summary>
        /// Inches in print units.
        /// </summary>
        public static float TransInchToDOCPrintInch(float inches)
        {
            return inches * 100f;
        }
    
        /// <summary>
        /// Before a page is drawn: its Graphics in print units as points scaled by 72/100, the
        /// same units as GDI+'s default (Display, a hundredth of an inch), in the form in which
        /// libgdiplus also places text where it places lines and images. Mono hands every page
        /// the same Graphics, transform included, so the scale is set, not added to it.
        /// </summary>
        public static void SetPrintUnit(object sender, PrintPageEventArgs e)
        {
            e.Graphics.PageUnit = GraphicsUnit.Point;
            var offset = e.Graphics.Transform;
            e.Graphics.Transform = new Matrix(72f / 100f, 0, 0, 72f / 100f, offset.OffsetX, offset.OffsetY);
        }
    }
}
