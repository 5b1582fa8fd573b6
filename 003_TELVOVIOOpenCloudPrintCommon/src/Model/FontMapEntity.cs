using System.Collections.Generic;

namespace TELVOVIO.OpenCloudPrint.Model
{
    /// <summary>
    /// One font of Config\fontsMap.json and the files it needs; download is 1 once they are there.
    /// </summary>
    public class FontMapEntity
    {
        public string fontName { get; set; }

        public List<string> ttfs { get; set; }

        public int download { get; set; }
    }
}
