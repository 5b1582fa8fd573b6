using System.Drawing;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.PrintClient.Print;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Processd
{
    /// <summary>
    /// Draws one page description; the drawing is BasePrintService.PrintData.
    /// </summary>
    class ProcessReport : BasePrintService
    {
        /// <summary>
        /// Draws the page's items on g, the page width x height in print units.
        /// </summary>
        public void excutePrintData(Graphics g, JObject page, float width, float height)
        {
            y_width = width;
            y_height = height;
            PrintData(page, g, 1);
        }
    }
}
