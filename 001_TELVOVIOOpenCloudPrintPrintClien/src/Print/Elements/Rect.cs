using System.Drawing;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements
{
    /// <summary>
    /// Draws the element's box as a rectangle, with the fill and outline of Ellipse.
    /// </summary>
    internal class Rect : Ellipse
    {
        protected override void DrawShape(Graphics g, Pen myPen, string backgroundColor, float left, float top, float width, float height)
        {
            var box = new RectangleF(left, top, width, height);
            if (backgroundColor.Trim() != "transparent")
            {
                g.FillRectangle(new SolidBrush(ColorTranslator.FromHtml(backgroundColor)), box);
            }
            g.DrawRectangle(myPen, Rectangle.Round(box));
        }
    }
}
