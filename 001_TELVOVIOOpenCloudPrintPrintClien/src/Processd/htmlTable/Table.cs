using System.Collections.Generic;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Processd.htmlTable
{
    /// <summary>
    /// An HTML table as AnalysisHtml reads it: the outer div's style, and for the head, body and
    /// foot the rows' styles, the first row's cell styles and each row's texts.
    /// </summary>
    public class Table
    {
        public Dictionary<string, string> TableStyes { get; set; }

        public List<Dictionary<string, string>> TheadTrStyles { get; set; }

        public List<Dictionary<string, string>> TheadStyles { get; set; }

        public List<List<string>> TheadRows { get; set; }

        public List<Dictionary<string, string>> TbodyTrStyles { get; set; }

        public List<Dictionary<string, string>> TbodyStyles { get; set; }

        public List<List<string>> TbodyRows { get; set; }

        public List<Dictionary<string, string>> TfootTrStyles { get; set; }

        public List<Dictionary<string, string>> TfootStyles { get; set; }

        public List<List<string>> TfootRows { get; set; }
    }
}
