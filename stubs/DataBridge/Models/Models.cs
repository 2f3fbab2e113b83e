// Stand-in for the DataBridge library: the shared models of settings, packs and results.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DataBridge.Models
{
    public enum ConfigType
    {
        COMMON,
        NORMAL,
        SPECIAL
    }

    public class ConfigModel
    {
        public ConfigType type { get; set; }
        public string tName { get; set; }
        public string name { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// 软件包信息：类型及各文件的文件名和MD5
    /// </summary>
    public class DeployPackInfo
    {
        public string cType { get; set; }
        public Dictionary<string, string> files { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// 采集成果，原样带上终端上传的全部字段
    /// </summary>
    public class ReportDownDto
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Fields { get; set; } = new Dictionary<string, JToken>();
    }
}
