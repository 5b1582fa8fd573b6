using System.Drawing;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements
{
    /// <summary>
    /// Draws nothing: the document renderers draw the page footer's children on every page.
    /// </summary>
    public class PageFooter : RenderElementBase
    {
        public override JObject ExecuteRender(Graphics g, JObject ja)
        {
            return null;
        }

        public override void ExecuteRender(Graphics g, JObject ja, float pX, float pY, float trHeight, float tdWidth)
        {
        }
    }
}
