/*
 * Merges a print template with one document's JSON print data and returns the filled template as a
 * JSON string. CombineTemplateContentAndPrintData parses both and copies the template's sortValue
 * onto its html and stable items. It stores the template's jcloudEnums for GetValue, then runs
 * MergeTemplateAndData over the items, and over a custom region whose items are appended when both
 * custom arguments are given. MergeTemplateAndData fills "${path}" fields through FillFields,
 * repeats table rows over data lists found by GetListPath, and runs item and cell scripts through
 * GetScriptData and ProcessJtableScript. Every path is resolved by GetValue, and
 * SetNewPrintDataFlag must be set before merging to take effect.
 */
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.JsEngine;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.exception;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using static System.Net.Mime.MediaTypeNames;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.handlers
{
    public class PrintDataHandler
    {
        #region MyRegion
        /// <summary>
        /// Shared by every instance; the log4net configuration is read from Config\log4net.config
        /// under the application's base directory.
        /// </summary>
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\log4net.config"), AppDescriptor.AppName);
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion
        /// <summary>
        /// The template's "jcloudEnums" object, set by each CombineTemplateContentAndPrintData call
        /// before merging; GetValue looks up "jcloudEnums" conversions in it, so on a new instance,
        /// or with a template that has none, such conversions leave the value as it is.
        /// </summary>
        private JObject jcloudEnums;
        /// <summary>
        /// Write-only switch, false by default: when true, the print data passed in must have a
        /// "newPrintData" property, and that property's content is merged instead of the whole
        /// data.
        /// </summary>
        public bool SetNewPrintDataFlag
        {
            set { useNewPrintData = value; }
        }
        private bool useNewPrintData = false;
        public PrintDataHandler()
        {

        }
        /// <summary>
        /// 模板和打印数据合并
        /// </summary>
        /// <returns>返回合并后数据</returns>
        public string CombineTemplateContentAndPrintData(string tmplate, string data, string customTemplate, string customData)
        {
            string strReturn = "";
            try
            {
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                if (string.IsNullOrEmpty(tmplate))
                {
                    logger.Error("Template data is null.");
                    throw new PrintException("JDE0000600");
                }
                if (string.IsNullOrEmpty(data))
                {
                    logger.Error("Print data is null.");
                    throw new PrintException("JDE0001000", "打印数据不能为空");
                }
                //解析打印数据
                JObject printDatas = (JObject)JsonConvert.DeserializeObject(data);
                if (useNewPrintData)
                {
                    if (printDatas.ContainsKey("newPrintData"))
                    {
                        // The property may hold an object or a JSON string; either way ToString
                        // yields JSON text, which is parsed again.
                        printDatas = JObject.Parse(printDatas["newPrintData"]?.ToString());
                    }
                    else
                    {
                        throw new Exception("JDE0007000");
                    }
                }
                //解析模板
                JObject strTemplate = new JObject();
                try
                {
                    strTemplate = (JObject)JsonConvert.DeserializeObject(tmplate);
                }
                catch (Exception ex)
                {
                    throw new PrintException("JDE0000700", ex);
                }
                // A template without an "items" array makes the merge throw; with a sortValue,
                // every item also needs a "type".
                string strSortValue = strTemplate["sortValue"]?.ToString();
                JArray tmpItems = (JArray)strTemplate["items"];
                if (!string.IsNullOrEmpty(strSortValue))
                {
                    logger.Info("Begin to set template sortVaule to table.");
                    for (int i = 0; i < tmpItems.Count; i++)
                    {
                        JToken tableType = tmpItems[i]["type"];
                        if ("html" == tableType.ToString() || "stable" == tableType.ToString())
                        {
                            tmpItems[i]["sortValue"] = strSortValue;
                        }
                    }
                    logger.Info("End to set template sortVaule to table.");
                }
                // Must be set before MergeTemplateAndData, because GetValue reads it for
                // "jcloudEnums" conversions during the merge.
                jcloudEnums = (JObject)strTemplate["jcloudEnums"];
                //合并模板和数据 
                try
                {
                    MergeTemplateAndData(ref tmpItems, printDatas);
                }
                catch (Exception ex)
                {
                    logger.Error("Process printData error:" + ex.Message);
                    throw new PrintException("JDE0008000", ex);
                }

                //处理自定义区域数据
                if (!string.IsNullOrEmpty(customTemplate) && !string.IsNullOrEmpty(customData))
                {
                    // The custom template and data are parsed outside the inner try, so invalid
                    // JSON there fails the whole call. A merge failure is only logged, and the
                    // custom items, filled up to the point of failure, are still appended.
                    JObject customTempJO = (JObject)JsonConvert.DeserializeObject(customTemplate);
                    JArray customItems = (JArray)customTempJO["items"];
                    JObject customDataJO = (JObject)JsonConvert.DeserializeObject(customData);
                    try
                    {
                        MergeTemplateAndData(ref customItems, customDataJO);
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Process customData error:" + ex.Message);
                    }
                    // JArray.Merge with default settings concatenates, so custom items follow the
                    // template's items, e.g. 5 template items and 2 custom items give 7.
                    tmpItems.Merge(customItems);
                }

                // The items were changed in place; assigning them back keeps the template's other
                // properties, and the whole template is returned as indented JSON.
                strTemplate["items"] = tmpItems;
                stopwatch.Stop();
                strReturn = strTemplate.ToString();
            }
            catch (Exception ex)
            {
                logger.Error("Merge template data error:" + ex.Message);
                throw new PrintException("JDE0000700", ex);
            }
            return strReturn;
        }
        /// <summary>
        /// A field of the print data in a template text: "${path}", with the path and conversions
        /// that GetValue reads.
        /// </summary>
        private static readonly Regex FieldPattern = new Regex(@"\$\{([\w\.\,\-\:\s]+)\}");

        /// <summary>
        /// Fills the items with the print data: each "${path}" in their texts becomes the value of
        /// the path (a path not found stays as it is, so "${PageCount}" and "${CurrentPage}" are
        /// left for the caller); an item's "script" gives its content; a table row whose fields
        /// name a list of the data ("${goods.name}" with goods a list) is repeated for each entry
        /// of the list, its fields read from the entry, and then its cells' scripts run.
        /// </summary>
        private void MergeTemplateAndData(ref Newtonsoft.Json.Linq.JArray arrays, JObject datas)
        {
            Dictionary<string, string> fileds = new Dictionary<string, string> { { "wallBillCode", "" }, { "parentWaybillCode", "" } };
            foreach (JToken item in arrays)
            {
                // Rows are set aside and emptied before the item's own fields are filled.
                // Otherwise a row field such as "${goods.name}" would be resolved against the
                // whole data, where indexing the goods array by name throws and GetValue turns the
                // field into "--".
                JArray lists = item["lists"] as JArray;
                if (lists != null)
                {
                    item["lists"] = new JArray();
                }
                // Fields outside the rows read from the whole print data; the script then sees the
                // item with these fields filled and its lists still empty.
                FillFields(item, datas, null, null);
                string script = item["script"]?.ToString();
                if (!string.IsNullOrEmpty(script))
                {
                    // A script error empties the content instead of failing the merge.
                    try
                    {
                        item["content"] = GetScriptData(script, datas, item);
                    }
                    catch (Exception)
                    {
                        item["content"] = "";
                    }
                }
                if (lists != null)
                {
                    JArray rows = new JArray();
                    foreach (JToken row in lists)
                    {
                        // Example: a row with "${goods.name}" and "${orderNo}", where goods is an
                        // array of 3 entries, becomes 3 rows whose name comes from each entry and
                        // whose orderNo comes from the whole data. An empty goods array drops the
                        // row, and a row naming no list is filled once.
                        string listPath = GetListPath(row, datas);
                        JArray list = listPath == null ? null : GetValue(listPath, datas, out JToken listVal) as JArray;
                        if (list == null)
                        {
                            rows.Add(FillFields(row, datas, null, null));
                            continue;
                        }
                        foreach (JToken entry in list)
                        {
                            // Each copy is a deep clone, so filling one entry's row leaves the
                            // template row unchanged for the next entry.
                            rows.Add(FillFields(row.DeepClone(), datas, listPath + ".", entry));
                        }
                    }
                    // Cell scripts run only after all rows are built, on the filled rows.
                    item["lists"] = ProcessJtableScript(rows, datas);
                }
            }
        }

        /// <summary>
        /// Replaces the fields in the token's texts (scripts left out); a path that starts with
        /// listPrefix is read from entry without it, any other from datas.
        /// </summary>
        private JToken FillFields(JToken token, JObject datas, string listPrefix, JToken entry)
        {
            // Each string value is rewritten in place, and values of "script" properties are
            // skipped; scripts use "@{...}" fields, which GetScriptData resolves. String elements
            // of arrays have no property parent, so they are filled too.
            foreach (JToken value in ((JContainer)token).Descendants())
            {
                if (value.Type != JTokenType.String || (value.Parent as JProperty)?.Name == "script")
                {
                    continue;
                }
                string text = value.ToString();
                foreach (Match match in FieldPattern.Matches(text))
                {
                    string path = match.Groups[1].Value;
                    // With listPrefix "goods.", "${goods.price,int}" reads "price,int" from the
                    // entry, so the conversion still applies; every other path reads the whole
                    // data.
                    bool inList = listPrefix != null && path.StartsWith(listPrefix);
                    GetValue(inList ? path.Substring(listPrefix.Length) : path, inList ? entry : datas, out JToken fieldVal);
                    // A path not found leaves its field text unchanged; Replace swaps every
                    // occurrence of the same field in the string at once.
                    if (fieldVal != null)
                    {
                        text = text.Replace(match.Value, fieldVal.ToString());
                    }
                }
                ((JValue)value).Value = text;
            }
            return token;
        }

        /// <summary>
        /// The path of the data list that a table row's fields name, or null when they name none.
        /// </summary>
        private string GetListPath(JToken row, JObject datas)
        {
            // Searches the row's whole JSON, scripts included, using only the part of each path
            // before a comma. For "order.goods.name" it tries "order" and then "order.goods", and
            // returns the first prefix whose value is an array. The full path itself is never
            // tried, and the first field naming an array decides, so a row repeats over one list
            // only.
            foreach (Match match in FieldPattern.Matches(row.ToString()))
            {
                string path = match.Groups[1].Value.Split(',')[0];
                for (int dot = path.IndexOf('.'); dot > 0; dot = path.IndexOf('.', dot + 1))
                {
                    if (GetValue(path.Substring(0, dot), datas, out JToken list) is JArray)
                    {
                        return path.Substring(0, dot);
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Runs the script in a new JavaScriptEngine and returns its result; errors are logged and
        /// rethrown for the caller to handle.
        /// </summary>
        private string GetScriptData(string scriptContent, JObject datas, JToken item)
        {
            string strReturn = "";
            try
            {
                JavaScriptEngine jsEngine = new JavaScriptEngine();
                // Without "@{", the script gets the print data and, when one is given, the item as
                // context.
                if (scriptContent.IndexOf("@{") == -1)
                {
                    jsEngine.AddDataToContext(datas);
                    if (item != null)
                    {
                        jsEngine.AddItemContext(item);
                    }
                    strReturn = jsEngine.ExecuteFunction(scriptContent);
                }
                else
                {
                    // Otherwise each "@{path}" is replaced by its value serialized as JSON, so a
                    // string goes in quoted and an object as a literal, e.g. "@{order.total}" with
                    // 12.5 becomes 12.5. Paths are read from the whole print data, not from a
                    // row's entry; fields not found stay as written, and no context is added.
                    Regex r = new Regex(@"\@\{[\w\.\,\-\:\s]+\}");
                    bool isMatch = r.IsMatch(scriptContent);
                    MatchCollection matches = r.Matches(scriptContent);
                    int nSubCount = matches.Count;

                    for (int i = 0; i < matches.Count; i++)
                    {
                        string matchValue = matches[i].Value;
                        string dataPath = matchValue.Replace("@{", "").Replace("}", "");
                        GetValue(dataPath, datas, out JToken fieldVal);
                        if (fieldVal != null)
                        {
                            scriptContent = scriptContent.Replace(matchValue, JsonConvert.SerializeObject(fieldVal));
                        }
                    }
                    strReturn = jsEngine.ExecuteFunction(scriptContent);
                }
            }
            catch (Exception ex)
            {
                logger.Error("gsr error:" + ex.Message);
                throw;
            }

            return strReturn;
        }

        /// <summary>
        /// Each row must be an array of cell objects, each with a "children" array. A child with a
        /// script is replaced by the JSON object the script returns; if the script fails or returns
        /// something that is not an object, the child keeps its content and gets an empty "value".
        /// </summary>
        private JToken ProcessJtableScript(JToken jo, JObject datas)
        {
            JArray jArrays = (JArray)jo;
            foreach (JArray jArray in jArrays)
            {
                foreach (JObject jObject in jArray)
                {
                    JArray children = (JArray)jObject["children"];
                    if (children.Count > 0)
                    {
                        for (int i = 0; i < children.Count; i++)
                        {
                            JObject child = (JObject)children[i];
                            string strScriptContent = child["script"] == null ? "" : child["script"].ToString();
                            if (!string.IsNullOrEmpty(strScriptContent))
                            {
                                try
                                {
                                    string scriptDataVal = GetScriptData(strScriptContent, datas, child);
                                    children[i] = JObject.Parse(scriptDataVal);
                                }
                                catch (Exception)
                                {
                                    children[i]["value"] = "";
                                }
                            }
                        }
                    }
                }
            }
            return jo;
        }
        /// <summary>
        /// Resolves a dotted path, optionally followed by a comma and a conversion, against datas,
        /// and returns the value both as the result and as the out parameter. Null data, an empty
        /// string value or a missing key give null; any exception, such as indexing an array by
        /// name, gives the string "--".
        /// </summary>
        public JToken GetValue(string filedName, JToken datas, out JToken filedVal)
        {
            try
            {
                if (datas == null || datas.ToString() == "")
                {
                    filedVal = null;
                    return null;
                }
                // A path without a comma is walked one segment per recursive call, e.g.
                // "order.buyer.name" reads datas["order"] and then resolves "buyer.name" within
                // it.
                if (filedName.Contains(".") && !filedName.Contains(","))
                {
                    string dataFiled = filedName.Substring(0, filedName.IndexOf('.'));
                    JToken subData = datas[dataFiled];
                    string subFiledName = filedName.Substring(filedName.IndexOf('.') + 1);
                    GetValue(subFiledName, subData, out filedVal);
                }
                else
                {
                    // With commas, only the first part is the path; the rest selects a conversion,
                    // which is applied after the value is found and only when the value is
                    // non-empty.
                    string[] filedNameAndConvertStr = filedName.Split(',');
                    filedName = filedNameAndConvertStr[0];
                    if (filedName.Contains("."))
                    {
                        string dataFiled = filedName.Substring(0, filedName.IndexOf('.'));
                        JToken subData = datas[dataFiled];
                        string subFiledName = filedName.Substring(filedName.IndexOf('.') + 1);
                        GetValue(subFiledName, subData, out filedVal);
                    }
                    else
                    {
                        filedVal = datas[filedName];
                    }
                    if (filedNameAndConvertStr.Length == 2 && !string.IsNullOrEmpty(filedVal?.ToString()))
                    {
                        string convertStr;

                        switch ((convertStr = filedNameAndConvertStr[1]).ToLower())
                        {
                            // Matched in any letter case; the value is parsed as a float and
                            // truncated, so "12.7" gives 12 and "-3.9" gives -3. Any other
                            // two-part conversion leaves the value unchanged.
                            case "int":
                                filedVal = (int)Convert.ToSingle(filedVal?.ToString());
                                break;
                        }
                    }

                    if (filedNameAndConvertStr.Length == 3 && filedVal != null && !string.IsNullOrEmpty(filedVal.ToString()))
                    {
                        string filedType = filedNameAndConvertStr[1];
                        string filedConvertExp = filedNameAndConvertStr[2];
                        // Three parts are path, type and argument, and the type matches
                        // case-sensitively; with four or more parts no conversion runs.
                        switch (filedType)
                        {
                            case "date":
                                DateTime dataNewDt;
                                try
                                {
                                    // The value is taken as milliseconds, divided by 1000 and
                                    // rounded to whole seconds for
                                    // TextDataProcessUtil.GetDateTime; a value that isn't such a
                                    // number is converted as date text instead.
                                    dataNewDt = TextDataProcessUtil.GetDateTime(Convert.ToInt32(Convert.ToInt64(filedVal.ToString()) / 1000.0));
                                }
                                catch (Exception)
                                {
                                    dataNewDt = Convert.ToDateTime(filedVal);
                                }
                                // The argument is the format string; it can only use the
                                // characters FieldPattern allows, e.g. "yyyy-MM-dd HH:mm".
                                filedVal = dataNewDt.ToString(filedConvertExp);
                                break;
                            // The argument is a path inside the template's jcloudEnums, e.g.
                            // "${status,jcloudEnums,orderStatus}" with status "2" returns
                            // jcloudEnums.orderStatus["2"]. A missing entry makes the value null,
                            // so the field stays unfilled.
                            case "jcloudEnums":

                                if (jcloudEnums != null)
                                {
                                    GetValue(filedConvertExp, jcloudEnums, out JToken enumValue);
                                    if (enumValue != null)
                                        filedVal = enumValue[filedVal.ToString()];
                                }

                                break;
                            default:
                                break;
                        }
                    }
                }
                return filedVal;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                filedVal = "--";
                return filedVal;
            }
        }
    }
}
