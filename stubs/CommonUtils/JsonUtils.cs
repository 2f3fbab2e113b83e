// Stand-in for the CommonUtils library: JSON on Newtonsoft.Json.
using Newtonsoft.Json;

namespace CommonUtils.Common
{
    public static class JsonUtils
    {
        public static string ToJSON(object obj)
        {
            return ToJSON(obj, false);
        }

        /// <param name="indented">是否缩进</param>
        public static string ToJSON(object obj, bool indented)
        {
            return JsonConvert.SerializeObject(obj, indented ? Formatting.Indented : Formatting.None);
        }

        /// <summary>
        /// 空文本返回null
        /// </summary>
        public static T FromJSON<T>(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return default(T);
            return JsonConvert.DeserializeObject<T>(text);
        }
    }
}
