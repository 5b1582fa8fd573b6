using TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements
{
    /// <summary>
    /// Adds no behaviour of its own; all rendering comes from RenderElementBase.
    /// </summary>
    public class PageFooter : RenderElementBase
    {
    }
}
