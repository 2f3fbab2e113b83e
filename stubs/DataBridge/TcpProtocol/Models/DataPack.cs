// Stand-in for the DataBridge library: one package of a message on the TCP link, and the
// packages of one message being joined again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace DataBridge.TcpProtocol.Models
{
    public class DataPack
    {
        /// <summary>
        /// 单包最大数据长度，超过时分包发送
        /// </summary>
        public const int PACKAGE_SIZE = 4096;
        const int HEADER_SIZE = 16;

        public int FuncIndex { get; set; }
        public int Sn { get; set; }
        /// <summary>
        /// 总包数，单包消息为0
        /// </summary>
        public int TotalPackage { get; set; }
        public int PackageIndex { get; set; }
        public IPEndPoint RemoteIP { get; set; }
        /// <summary>
        /// 数据：一个JSON对象的UTF8字节（分包时为其一段）
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// 取第index个值并转换为type
        /// </summary>
        public object GetValue(int index, Type type)
        {
            JObject obj = JObject.Parse(Encoding.UTF8.GetString(Data));
            return obj.Properties().ElementAt(index).Value.ToObject(type);
        }

        /// <summary>
        /// 按包序号组包
        /// </summary>
        public static DataPack FromDataPacks(List<DataPack> dps)
        {
            List<DataPack> ordered = dps.OrderBy(d => d.PackageIndex).ToList();
            return new DataPack
            {
                FuncIndex = ordered[0].FuncIndex,
                Sn = ordered[0].Sn,
                RemoteIP = ordered[0].RemoteIP,
                Data = ordered.SelectMany(d => d.Data).ToArray()
            };
        }

        /// <summary>
        /// 帧：长度(4字节)、功能号、流水号、总包数、包序号、数据
        /// </summary>
        public byte[] ToBytes()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write(HEADER_SIZE + Data.Length);
            writer.Write(FuncIndex);
            writer.Write(Sn);
            writer.Write(TotalPackage);
            writer.Write(PackageIndex);
            writer.Write(Data);
            return ms.ToArray();
        }

        public static DataPack Read(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            DataPack dp = new DataPack
            {
                FuncIndex = reader.ReadInt32(),
                Sn = reader.ReadInt32(),
                TotalPackage = reader.ReadInt32(),
                PackageIndex = reader.ReadInt32(),
                Data = reader.ReadBytes(length - HEADER_SIZE)
            };
            if (dp.Data.Length != length - HEADER_SIZE)
                throw new EndOfStreamException();
            return dp;
        }
    }

    public class RebuildData
    {
        public int FuncIndex { get; set; }
        public int Sn { get; set; }
        public int TotalPackage { get; set; }
        public List<DataPack> Dps { get; set; } = new List<DataPack>();
        public DateTime LastUpdate { get; set; } = DateTime.Now;

        public RebuildData(int funcIndex, int sn, int totalPackage)
        {
            FuncIndex = funcIndex;
            Sn = sn;
            TotalPackage = totalPackage;
        }
    }
}
