namespace TELVOVIO.OpenCloudPrint.PrintClient.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The program's resources (Properties\Resources.resx), in the form a resx code generator gives.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("TELVOVIO.OpenCloudPrint.PrintClient.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// The tick shown beside a font that is in the fonts folder.
        /// </summary>
        internal static System.Drawing.Bitmap done
        {
            get
            {
                return (System.Drawing.Bitmap)ResourceManager.GetObject("done", Culture);
            }
        }
    }
}
