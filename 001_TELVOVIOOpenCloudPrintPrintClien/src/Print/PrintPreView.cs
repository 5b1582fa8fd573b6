using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print
{
    /// <summary>
    /// Local preview of pages (print type "5").
    /// </summary>
    class PrintPreView
    {
        /// <summary>
        /// Each page as PreView draws it, its width x height from the page: a base64 JPEG, the
        /// table continuation pages beneath it.
        /// </summary>
        public List<string> StartView(JArray printData)
        {
            var images = new List<string>();
            foreach (JObject page in printData)
            {
                float width = UnitTransform.StrDataTransToPrintUnit(page["width"]?.ToString());
                float height = UnitTransform.StrDataTransToPrintUnit(page["height"]?.ToString());
                images.Add(new PreView().getPreViewImage("", page, width, height));
            }
            return images;
        }
    }
}
