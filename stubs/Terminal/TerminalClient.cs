// Stand-in for a terminal device: connects to the scheduler, joins the packages of each message,
// hands every message on by interface name and sends heartbeats.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using DataBridge;
using DataBridge.TcpProtocol.Models;

namespace Terminal
{
    public class TerminalClient
    {
        const int HEARTBEAT_FUNC = 254;
        const int HEARTBEAT_SEC = 30;
        TcpClient client;
        bool closed;

        Action<string, Dictionary<string, object>> onReceived;

        /// <param name="onReceived">收到的每条消息：接口名称和数据</param>
        public TerminalClient(string ip, int port, Action<string, Dictionary<string, object>> onReceived)
        {
            this.onReceived = onReceived;
            client = new TcpClient(ip, port);
            Task.Run(Receive);
            Task.Run(Heartbeat);
        }

        public void Send(string name, Dictionary<string, object> data)
        {
            Send(InterfaceAnalysis.BuildDataPacks(name, data));
        }

        public void Send(List<DataPack> dps)
        {
            lock (client)
                foreach (DataPack dp in dps)
                {
                    byte[] bytes = dp.ToBytes();
                    client.GetStream().Write(bytes, 0, bytes.Length);
                }
        }

        async Task Heartbeat()
        {
            while (!closed)
            {
                Send(InterfaceAnalysis.BuildDataPacks(HEARTBEAT_FUNC, new Dictionary<string, object>()));
                await Task.Delay(TimeSpan.FromSeconds(HEARTBEAT_SEC));
            }
        }

        void Receive()
        {
            Dictionary<int, RebuildData> rebuilds = new Dictionary<int, RebuildData>();
            try
            {
                BinaryReader reader = new BinaryReader(client.GetStream());
                while (true)
                {
                    DataPack dp = DataPack.Read(reader);
                    if (dp.TotalPackage > 0)
                    {
                        if (!rebuilds.ContainsKey(dp.Sn))
                            rebuilds[dp.Sn] = new RebuildData(dp.FuncIndex, dp.Sn, dp.TotalPackage);
                        rebuilds[dp.Sn].Dps.Add(dp);
                        if (rebuilds[dp.Sn].Dps.Count < dp.TotalPackage)
                            continue;
                        dp = DataPack.FromDataPacks(rebuilds[dp.Sn].Dps);
                        rebuilds.Remove(dp.Sn);
                    }
                    onReceived(InterfaceAnalysis.GetINTF(dp.FuncIndex)?.Name ?? dp.FuncIndex.ToString(), InterfaceAnalysis.GetDataPackDatas(dp));
                }
            }
            catch (Exception e) when (!closed)
            {
                Console.WriteLine("连接已断开：{0}", e.Message);
            }
            catch (Exception)
            {
            }
        }

        public void Close()
        {
            closed = true;
            client.Close();
        }
    }
}
