using Newtonsoft.Json.Linq;
using System.Drawing;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases
{
    /// <summary>
    /// A renderer of one kind of template element; GraphicsElementLocator finds the renderers by
    /// this interface and registers each under its class name.
    /// </summary>
    public interface IRenderGraphicsElement
    {
        /// <summary>
        /// The page being drawn; set before each render.
        /// </summary>
        PageEntity PageEntity { get; set; }

        /// <summary>
        /// Draws the element where its template box places it; returns null, or for a table the
        /// part still to print on the next page.
        /// </summary>
        JObject ExecuteRender(Graphics g, JObject ja);

        /// <summary>
        /// Draws the element inside a table cell whose top left corner is (pX, pY).
        /// </summary>
        void ExecuteRender(Graphics g, JObject ja, float pX, float pY, float trHeight, float tdWidth);
    }
}
