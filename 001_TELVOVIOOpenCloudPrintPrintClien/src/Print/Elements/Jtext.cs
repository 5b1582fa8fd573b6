using System;
using System.Drawing;
using Newtonsoft.Json.Linq;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements
{
    /// <summary>
    /// Draws the text cells ("text" and "jtext") of a Jtable: the cell's value, drawn as Paging
    /// draws its text, in the font Jtable measures the cell with (fontFamily, default 微软雅黑;
    /// fontSize in px, default 4).
    /// </summary>
    public class Jtext : Paging
    {
        public override JObject ExecuteRender(Graphics g, JObject ja)
        {
            throw new NotSupportedException("Only table cells are drawn by this element.");
        }

        /// <summary>
        /// The cell's position already holds the page offset.
        /// </summary>
        public override void ExecuteRender(Graphics g, JObject ja, float pX, float pY, float trHeight, float tdWidth)
        {
            var value = ja["value"]?.ToString();
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            var cell = (JObject)ja.DeepClone();
            cell["fontName"] = string.IsNullOrEmpty(ja["fontFamily"]?.ToString()) ? "微软雅黑" : ja["fontFamily"].ToString();
            cell["fontSize"] = string.IsNullOrEmpty(ja["fontSize"]?.ToString()) ? 4f : UnitTransform.StrDataTransToPrintUnit(ja["fontSize"].ToString());
            var height = UnitTransform.StrDataTransToPrintUnit(ja["height"]?.ToString());
            // As for Paging: the row height replaces the cell's when the row is more than 3.1 taller.
            if (trHeight - 3.1f > height) height = trHeight;
            ExecuteText(g, cell, value, pX, pY, tdWidth, height);
        }
    }
}
