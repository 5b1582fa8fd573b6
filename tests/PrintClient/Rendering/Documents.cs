using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.impl;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient.Rendering
{
    /// <summary>
    /// Documents of a 400 x 300 page (print units) and what their images show.
    /// </summary>
    internal static class Documents
    {
        public static JArray Items(string name)
        {
            return JArray.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "rendering", name)));
        }

        /// <summary>
        /// A document as the print task hands it to the renderers.
        /// </summary>
        public static string Document(string id, JArray items)
        {
            return JsonConvert.SerializeObject(new DocumentContentEntity { documentId = id, documentItems = items });
        }

        /// <summary>
        /// The preview image of the document, as the program makes it for a print task.
        /// </summary>
        public static Bitmap Preview(JArray items, string pageFilter = "0")
        {
            Started.Ensure();
            var summary = new DocumentSummaryEntiy { printDocuments = new JArray(Document("d1", items)), pageWidth = 400, pageHeight = 300, pageFilter = pageFilter };
            var preview = new RenderImageServiceImp(1, "png", summary).ExecPreviewImage("d1");
            using (var stream = new MemoryStream(Convert.FromBase64String(preview.imgdata)))
            {
                return new Bitmap(stream);
            }
        }

        /// <summary>
        /// Pixels darker than mid-grey inside the box.
        /// </summary>
        public static int Dark(Bitmap image, int left, int top, int width, int height)
        {
            return Enumerable.Range(left, width).Sum(x => Enumerable.Range(top, height).Count(y => image.GetPixel(x, y).GetBrightness() < 0.4));
        }

        public static Bitmap Crop(Bitmap image, int left, int top, int width, int height)
        {
            return image.Clone(new Rectangle(left, top, width, height), image.PixelFormat);
        }
    }
}
