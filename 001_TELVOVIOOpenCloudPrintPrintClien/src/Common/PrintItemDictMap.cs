using System.Collections.Generic;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    public static class PrintItemDictMap
    {
        /// <summary>
        /// Template element type (lower case) → name of the renderer class that draws it, under
        /// which GraphicsElementLocator registers the renderer. The types are matched with case, so
        /// the items "pageHeader" and "pageFooter" are left to the page header and footer code.
        /// </summary>
        public static readonly Dictionary<string, string> ElementDrawerDict = new Dictionary<string, string>
        {
            { "text", "Text" },
            { "jtext", "Jtext" },
            { "paging", "Paging" },
            { "water", "Water" },
            { "barcode", "Barcode" },
            { "qrcode", "QRCode" },
            { "image", "Image" },
            { "logo", "Logo" },
            { "ellipse", "Ellipse" },
            { "rect", "Rect" },
            { "line", "Line" },
            { "arrow", "Arrow" },
            { "backgroundtext", "BackgroundText" },
            { "backgroundwhite", "BackgroundWhite" },
            { "pageheader", "PageHeader" },
            { "pagefooter", "PageFooter" },
            { "jtable", "Jtable" }
        };
    }
}
