// Stand-in for the DataBridge library: the interface table (Interfaces.json beside the program),
// building and reading packages by interface, and the HTTP request of an interface.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommonUtils.Common;
using DataBridge.TcpProtocol.Models;

namespace DataBridge
{
    public class INTF
    {
        public int Index { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// 为空时不做HTTP请求
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// 1为GET，其它为POST
        /// </summary>
        public int Type { get; set; }
    }

    public static class InterfaceAnalysis
    {
        static List<INTF> intfs = JsonUtils.FromJSON<List<INTF>>(
            File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Interfaces.json")));
        static int sn;

        public static INTF GetINTF(int index)
        {
            return intfs.Find(i => i.Index == index);
        }

        /// <summary>
        /// 没有时返回-1
        /// </summary>
        public static int GetINTFIndex(string name)
        {
            INTF intf = intfs.Find(i => i.Name == name);
            return intf == null ? -1 : intf.Index;
        }

        public static List<DataPack> BuildDataPacks(string name, Dictionary<string, object> data, IPEndPoint ip = null)
        {
            return BuildDataPacks(GetINTFIndex(name), data, ip);
        }

        /// <summary>
        /// 数据超过单包长度时分包，各包同一流水号
        /// </summary>
        public static List<DataPack> BuildDataPacks(int index, Dictionary<string, object> data, IPEndPoint ip = null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonUtils.ToJSON(data));
            int total = bytes.Length > DataPack.PACKAGE_SIZE ? (bytes.Length + DataPack.PACKAGE_SIZE - 1) / DataPack.PACKAGE_SIZE : 0;
            int packSn = Interlocked.Increment(ref sn);
            List<DataPack> dps = new List<DataPack>();
            for (int i = 0; i < Math.Max(total, 1); i++)
            {
                byte[] part = new byte[Math.Min(DataPack.PACKAGE_SIZE, bytes.Length - i * DataPack.PACKAGE_SIZE)];
                Array.Copy(bytes, i * DataPack.PACKAGE_SIZE, part, 0, part.Length);
                dps.Add(new DataPack { FuncIndex = index, Sn = packSn, TotalPackage = total, PackageIndex = i, RemoteIP = ip, Data = part });
            }
            return dps;
        }

        public static Dictionary<string, object> GetDataPackDatas(DataPack dp)
        {
            return JsonUtils.FromJSON<Dictionary<string, object>>(Encoding.UTF8.GetString(dp.Data));
        }

        /// <summary>
        /// 把包的数据发到接口的Url，返回响应内容；没有Url时返回空字符串
        /// </summary>
        public static async Task<string> HttpRequest(DataPack dp)
        {
            INTF intf = GetINTF(dp.FuncIndex);
            if (string.IsNullOrEmpty(intf.Url))
                return string.Empty;
            return await NetUtils.HttpRequest(intf.Url, Encoding.UTF8.GetString(dp.Data), intf.Type != 1);
        }
    }
}
