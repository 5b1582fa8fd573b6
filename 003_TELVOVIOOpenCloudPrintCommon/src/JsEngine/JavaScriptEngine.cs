using Jint;
using Jint.Native;
using Jint.Native.Json;
using Newtonsoft.Json.Linq;

namespace TELVOVIO.OpenCloudPrint.JsEngine
{
    /// <summary>
    /// Runs a template's script (Jint). The print data is the script's variable "datas" and the
    /// template item that holds the script is "item", the names the print data handler gives
    /// them; both are plain JavaScript objects parsed from their JSON.
    /// </summary>
    public class JavaScriptEngine
    {
        private readonly Engine engine = new Engine();

        public void AddDataToContext(JObject data)
        {
            engine.SetValue("datas", Parse(data));
        }

        public void AddItemContext(JToken item)
        {
            engine.SetValue("item", Parse(item));
        }

        /// <summary>
        /// Runs the script and returns the value of its last statement as text: JSON text when it
        /// is an object or an array.
        /// </summary>
        public string ExecuteFunction(string script)
        {
            var result = engine.Evaluate(script);
            return result.IsObject() ? new JsonSerializer(engine).Serialize(result).ToString() : result.ToString();
        }

        private JsValue Parse(JToken token)
        {
            return new JsonParser(engine).Parse(token.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
