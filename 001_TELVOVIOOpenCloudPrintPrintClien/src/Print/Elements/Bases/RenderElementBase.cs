/*
 * Holds the layout state for each page in PageEntity and defines the abstract base for drawable
 * elements. The locator sets an element's PageEntity before each render. The element then draws
 * either from its own JSON box or, through the second overload, into a table cell.
 */
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using Newtonsoft.Json.Linq;
using System.Drawing;
using System.Globalization;
using System.Reflection;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases
{
    public class PageEntity
    {
        public string Key { get; set; }
        public int IsPrintLight { get; set; }
        public float PageWidth { get; set; }
        public float PageHeight { get; set; } 
        /// <summary>
        /// Text and Water add these offsets to each element's left and top; AtCell subtracts them.
        /// </summary>
        public float OffsetX { get; set; }
        public float OffsetY { get; set; } 
        public int PageCount { get; set; }
        public int CurrentPage { get; set; }
        /// <summary>
        /// Water uses this as the alpha channel of its brush, so it must lie in 0 to 255; the
        /// default of 100 is partly transparent.
        /// </summary>
        public int WaterOpacity { get; set; } = 100;//水印的透明度
        public int CurrentTaskPageCount { get; set; } = 1;//每次打印时动态计算页数
        public int CurrentTaskPageScript { get; set; } = 1;//每次打印时动态计算页数
        public int logoTop { get; set; }//打印时添加的额外的logo
        public int logoBottom { get; set; }//打印时添加的额外的logo
        public int logoGray { get; set; }//打印时添加的额外的logo
    }


    public abstract class RenderElementBase : IRenderGraphicsElement
    {
        protected static ILogFactory log4NetFactory = new Log4NetFactory(("Config\\log4net.config"), AppDescriptor.AppName);
        /// <summary>
        /// The logger is static and named after RenderElementBase, so every subclass writes to this
        /// one logger.
        /// </summary>
        protected static ILog logger = log4NetFactory.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public abstract JObject ExecuteRender(Graphics g, JObject ja);
        public PageEntity PageEntity { get; set; } 
        public abstract void ExecuteRender(Graphics g, JObject ja, float pX, float pY, float trHeight, float tdWidth);

        /// <summary>
        /// A copy of the element whose box is the table cell; the cell's position already holds
        /// the page offset, which ExecuteRender adds again, so it is taken off here.
        /// </summary>
        protected JObject AtCell(JObject ja, float pX, float pY, float trHeight, float tdWidth)
        {
            // Works on a deep copy so the template's element JSON is left unchanged.
            var cell = (JObject)ja.DeepClone();
            // Values are written with the invariant culture so a comma decimal separator never
            // enters the JSON.
            cell["left"] = (pX - PageEntity.OffsetX).ToString(CultureInfo.InvariantCulture);
            cell["top"] = (pY - PageEntity.OffsetY).ToString(CultureInfo.InvariantCulture);
            cell["width"] = tdWidth.ToString(CultureInfo.InvariantCulture);
            cell["height"] = trHeight.ToString(CultureInfo.InvariantCulture);
            return cell;
        }
    }
}
