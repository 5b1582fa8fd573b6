/*
 * Reads an HTML table fragment into a htmlTable.Table, split into thead, tbody and tfoot parts.
 * procssHtmlTable loads the markup with HtmlAgilityPack, takes the style of the first div as the
 * table style, and hands each section it finds to setValues. setValues stores per-row styles,
 * first-row cell styles and cell texts on the matching properties. GetStyles turns style
 * attributes into key/value maps.
 */
using TELVOVIO.OpenCloudPrint.PrintClient.Processd.htmlTable;
using System;
using System.Collections.Generic;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Processd
{
    class AnalysisHtml
    {
        /// <summary>
        /// 拆分样式集合
        /// </summary>
        /// <param name="styleStr"></param>
        /// <returns></returns>
        private Dictionary<string, string> GetStyles(string styleStr)
        {
            // Splits "a:b;c:d" on ';' and then on ':'; only entries with exactly one colon are
            // kept, so a value with a colon in it, such as a url, is dropped. Only the whole entry
            // is trimmed, so " color: red" gives key "color" and value " red". A repeated key
            // keeps its last value.
            string[] arrStyle = styleStr.Split(';');
            Dictionary<string, string> styles = new Dictionary<string, string>();
            for (int i = 0; i <= arrStyle.Length - 1; i++)
            {
                if (!string.IsNullOrEmpty(arrStyle[i]))
                {
                    string[] arrKV = arrStyle[i].Trim().Split(':');
                    if (arrKV.Length == 2)
                    {
                        styles[arrKV[0]] = arrKV[1];
                    }
                }
            }
            return styles;
        }

        /// <summary>
        /// One map for each element, its style with its colspan and rowspan, so the indexes keep
        /// step with the elements.
        /// </summary>
        private List<Dictionary<string, string>> GetStyleList(HtmlAgilityPack.HtmlNodeCollection items)
        {
            List<Dictionary<string, string>> ths = new List<Dictionary<string, string>>();
            if (items != null)
            {
                foreach (var t in items)
                {
                    Dictionary<string, string> styles = new Dictionary<string, string>();
                    HtmlAgilityPack.HtmlAttribute tha = t.Attributes["style"];
                    if (tha != null)
                    {
                        styles = GetStyles(tha.Value);
                    }
                    // Elements without a style still add an empty map. The map is added before
                    // colspan and rowspan are put in, and since it is the same object they still
                    // show up in the list.
                    ths.Add(styles);
                    HtmlAgilityPack.HtmlAttribute th_colspan = t.Attributes["colspan"];
                    if (th_colspan != null)
                    {
                        styles["colspan"] = th_colspan.Value;
                    }
                    HtmlAgilityPack.HtmlAttribute th_rowspan = t.Attributes["rowspan"];
                    if (th_rowspan != null)
                    {
                        styles["rowspan"] = th_rowspan.Value;
                    }

                }
            }


            return ths;
        }


        /// <summary>
        /// Each cell of a row gives one value, the text of any inner markup included.
        /// </summary>
        private List<List<string>> getColumVs(HtmlAgilityPack.HtmlNodeCollection trs)
        {
            List<List<string>> lstColumns1 = new List<List<string>>();
            if (trs != null)
            {
                foreach (var t in trs)
                {
                    List<string> columVs = new List<string>();
                    // Only direct td and th children are read; a row with none still adds an empty
                    // list, so row indexes keep matching.
                    HtmlAgilityPack.HtmlNodeCollection tds = t.SelectNodes("./td|./th");
                    if (tds != null)
                    {
                        foreach (var td in tds)
                        {
                            columVs.Add(td.InnerText.Trim());
                        }
                    }
                    lstColumns1.Add(columVs);
                }
            }


            return lstColumns1;
        }


        public htmlTable.Table procssHtmlTable(string tableHtml)
        {
            htmlTable.Table table = new htmlTable.Table();
            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(tableHtml);
            HtmlAgilityPack.HtmlNode div = doc.DocumentNode.SelectSingleNode("//div[1]");
            if (div != null)
            {
                HtmlAgilityPack.HtmlAttribute tableStyle = div.Attributes["style"];
                if (tableStyle != null)
                {
                    table.TableStyes = GetStyles(tableStyle.Value);
                }
            }
            HtmlAgilityPack.HtmlNode mTable = doc.DocumentNode.SelectSingleNode("//table[1]");
            // These XPath paths begin with //, so they search the whole document, not only inside
            // mTable. Only the first header row is read, while body and foot take all their rows.
            HtmlAgilityPack.HtmlNodeCollection theadtrs = mTable.SelectNodes("//thead[1]/tr[1]");
            if (theadtrs != null)
            {
                // The last argument picks the section: 1 for thead, 2 for tbody, 3 for tfoot.
                setValues(table, theadtrs, 1);
            }
            HtmlAgilityPack.HtmlNodeCollection tbodytrs = mTable.SelectNodes("//tbody[1]/tr");
            if (tbodytrs != null)
            {
                setValues(table, tbodytrs, 2);
            }
            HtmlAgilityPack.HtmlNodeCollection tfoottrs = mTable.SelectNodes("//tfoot[1]/tr");
            if (tfoottrs != null)
            {
                setValues(table, tfoottrs, 3);

            }

            return table;
        }

        private Table setValues(Table table, HtmlAgilityPack.HtmlNodeCollection trs, int type)
        {
            List<Dictionary<string, string>> trStyles = GetStyleList(trs);
            // Cell styles come only from the first row, from its td descendants or, if it has
            // none, its th; the texts come from every row.
            HtmlAgilityPack.HtmlNodeCollection tds = trs[0].SelectNodes(".//td");
            if (tds == null || tds.Count == 0)
            {
                tds = trs[0].SelectNodes(".//th");
            }
            List<Dictionary<string, string>> tds_ths_Styles = GetStyleList(tds);
            List<List<string>> columVs = getColumVs(trs);
            if (type == 1)
            {
                table.TheadTrStyles = trStyles;
                table.TheadStyles = tds_ths_Styles;
                table.TheadRows = columVs;
            }
            else if (type == 2)
            {
                table.TbodyTrStyles = trStyles;
                table.TbodyStyles = tds_ths_Styles;
                table.TbodyRows = columVs;
            }
            else if (type == 3)
            {
                table.TfootTrStyles = trStyles;
                table.TfootStyles = tds_ths_Styles;
                table.TfootRows = columVs;
            }
            // The same table is filled in place and returned, so procssHtmlTable can ignore the
            // result.
            return table;
        }

    }
}
