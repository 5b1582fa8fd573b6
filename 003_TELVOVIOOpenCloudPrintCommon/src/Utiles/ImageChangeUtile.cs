using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;

namespace TELVOVIO.OpenCloudPrint.Common.Utiles
{
    /// <summary>
    /// Images of the print elements: loading, resizing and Base64 text.
    /// </summary>
    public static class ImageChangeUtile
    {
        private static readonly ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"));
        private static readonly ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// An image from a URL or from Base64 data (a "data:image/...;base64," prefix is allowed);
        /// gray gives a grayscale copy. A URL's image is kept in the cache under "img_" and its
        /// file name, and in the folder Resources\logo, and is downloaded when in neither.
        /// </summary>
        public static Image GetImage(string content, bool gray)
        {
            try
            {
                Image image;
                if (content.ToLower().StartsWith("http"))
                {
                    var file = content.Substring(content.LastIndexOf('/') + 1);
                    foreach (var c in "\\?*:\"<>|")
                    {
                        file = file.Replace(c.ToString(), "");
                    }
                    var localPath = Path.Combine(AppManagementInfo.GetResourcesDir, "logo", file);
                    var cached = CachUtile.GetValue("img_" + file);
                    byte[] bytes;
                    if (!string.IsNullOrEmpty(cached))
                    {
                        bytes = Convert.FromBase64String(cached);
                    }
                    else
                    {
                        if (File.Exists(localPath))
                        {
                            bytes = File.ReadAllBytes(localPath);
                        }
                        else
                        {
                            bytes = HttpClient.HttpDownloadFile(content);
                            Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                            File.WriteAllBytes(localPath, bytes);
                        }
                        CachUtile.Add("img_" + file, Convert.ToBase64String(bytes));
                    }
                    image = FromBytes(bytes);
                }
                else
                {
                    image = Base64StringToImage(content);
                }
                return gray ? Gray(image) : image;
            }
            catch (Exception e)
            {
                logger.Error($"Get image error, image [{(content.Length > 200 ? content.Substring(0, 200) : content)}]{Environment.NewLine}{e}");
                throw;
            }
        }

        /// <summary>
        /// A width x height copy with the image scaled to fit inside it, centred, keeping its
        /// aspect.
        /// </summary>
        public static Image GetThumbnail2(Image img, int height, int width)
        {
            var scale = Math.Min((float)width / img.Width, (float)height / img.Height);
            var thumbnail = new Bitmap(Math.Max(width, 1), Math.Max(height, 1));
            using (var g = Graphics.FromImage(thumbnail))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, (width - img.Width * scale) / 2, (height - img.Height * scale) / 2, img.Width * scale, img.Height * scale);
            }
            return thumbnail;
        }

        /// <summary>
        /// The image as Base64 text, in the format given (PNG by default).
        /// </summary>
        public static string ImgToBase64String(Bitmap bmp, ImageFormat format = null)
        {
            using (var stream = new MemoryStream())
            {
                bmp.Save(stream, format ?? ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// The image of Base64 data; a "data:...;base64," prefix is allowed.
        /// </summary>
        public static Image Base64StringToImage(string base64)
        {
            if (base64.StartsWith("data:"))
            {
                base64 = base64.Substring(base64.IndexOf(',') + 1);
            }
            return FromBytes(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// A copy, so the image does not depend on the stream it was read from.
        /// </summary>
        private static Image FromBytes(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            using (var image = Image.FromStream(stream))
            {
                return new Bitmap(image);
            }
        }

        private static Image Gray(Image image)
        {
            var gray = new Bitmap(image.Width, image.Height);
            var matrix = new ColorMatrix(new[]
            {
                new[] { 0.299f, 0.299f, 0.299f, 0, 0 },
                new[] { 0.587f, 0.587f, 0.587f, 0, 0 },
                new[] { 0.114f, 0.114f, 0.114f, 0, 0 },
                new float[] { 0, 0, 0, 1, 0 },
                new float[] { 0, 0, 0, 0, 1 }
            });
            using (var g = Graphics.FromImage(gray))
            using (var attributes = new ImageAttributes())
            {
                attributes.SetColorMatrix(matrix);
                g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
            }
            image.Dispose();
            return gray;
        }
    }
}
