using DataBridge;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DataBridge.TcpProtocol;
using DataBridge.TcpProtocol.Models;
using DataBridge.Models;
using Scheduler.Model;
using CommonUtils.Managers;
using CommonUtils.Common;

namespace Scheduler.Service
{
    /// <summary>
    /// Receives data packs over TCP, joins split packs, forwards each request over HTTP and drops
    /// silent terminals. Packs flow noProcessDPs → DataPackReceived → dataPacks →
    /// RequestProcessAsync.
    /// </summary>
    class STcpManager
    {
        const int TCP_PORT_DEFAULT = 8901;
        /// <summary>
        /// Seconds without a FuncIndex 254 pack before a terminal is disconnected.
        /// </summary>
        const int HEARTBEAT_TIMEDOUT_SEC = 120;
        /// <summary>
        /// Seconds a partly joined pack may wait for its next fragment before CacheCleaner discards
        /// it.
        /// </summary>
        const int REBUILD_TIMEDOUT_SEC = 200;
        bool isExit;
        TcpScheduler tcp;
        ConcurrentQueue<DataPack> dataPacks;
        ConcurrentQueue<DataPack> noProcessDPs;
        List<RebuildData> RebuildDatas;
        List<TerminalTcpItem> TerminalsHb;     

        public Action<string, IPEndPoint> OnConnected;
        public Action<string> OnDisConnected;
        public Action<string, Dictionary<string, object>, string> OnTCPDataReceived;

        static STcpManager instance;

        public static STcpManager Instance
        {
            get
            {
                if (instance == null)
                    instance = new STcpManager();
                return instance;
            }
        }

        private STcpManager()
        {
            isExit = false;
            string port = ConfigManager.Read("TcpListenPort");
            if (port == null)
            {
                port = TCP_PORT_DEFAULT.ToString();
            }

            // A missing setting falls back to TCP_PORT_DEFAULT. A non-numeric value makes
            // int.Parse throw, so the constructor fails.
            int intPort = int.Parse(port);

            TerminalsHb = new List<TerminalTcpItem>();
            dataPacks = new ConcurrentQueue<DataPack>();
            noProcessDPs = new ConcurrentQueue<DataPack>();
            RebuildDatas = new List<RebuildData>();

            if (intPort != TCP_PORT_DEFAULT)
                ConfigManager.Set("TcpListenPort", intPort.ToString());

            tcp = new TcpScheduler(ConfigManager.Read("ServerIP"), intPort);
            Console.WriteLine("监听端口{0}", intPort);
            // The receive callback only queues the pack. Joining and processing happen on the
            // polling loops started in Start.
            tcp.OnDataReceived += (DataPack dp) => noProcessDPs.Enqueue(dp);
            tcp.OnTcpConnected += (IPEndPoint ip) => Connected(ip);
            tcp.OnTcpDisconnected += (IPEndPoint ip) => Disconnect(TerminalsHb.Find(a => a.Ip == ip));
        }
        
        /// <summary>
        /// 终端已连接
        /// </summary>
        /// <param name="ip"></param>
        private void Connected(IPEndPoint ip)
        {
            TerminalTcpItem item = new TerminalTcpItem(ip);
            TerminalsHb.Add(item);
            OnConnected?.Invoke(item.Id, ip);
            Console.WriteLine($"IP: {ip} 客户端已连接.");

            // The terminal is told its Id only after joining TerminalsHb, because Send can only
            // find terminals listed there.
            Send("答复终端号", new Dictionary<string, object> { { "iTerminal", item.Id } }, item.Id);
        }

        /// <summary>
        /// 已断开连接
        /// </summary>
        /// <param name="item"></param>
        private void Disconnect(TerminalTcpItem item)
        {
            if (item == null)  //已被心跳超时移除
                return;
            tcp.UnConnect(item.Ip);
            TerminalsHb.Remove(item);
            OnDisConnected?.Invoke(item.Id);
        }

        /// <summary>
        /// 处理请求的异步轮询
        /// </summary>
        /// <returns></returns>
        async Task RequestProcessAsync()
        {
            DataPack dp;
            while (!isExit)
                try
                {
                    // DataPackProcess is not awaited, so HTTP requests for successive packs can
                    // overlap.
                    if (dataPacks.TryDequeue(out dp))
                        DataPackProcess(dp);

                    // One pack per 100 ms caps processing at about 10 packs per second.
                    await Task.Delay(100);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
        }

        /// <summary>
        /// 处理心跳的异步轮询
        /// </summary>
        /// <returns></returns>
        async Task HeartBeatProcess()
        {
            while (!isExit)
            {
                for (int i = 0; i < TerminalsHb.Count; i++)
                {
                    // A terminal last heard at time t is dropped on the first check after t + 120
                    // s, at most about 1 s late given the loop delay.
                    if (TerminalsHb[i].LastHb + TimeSpan.FromSeconds(HEARTBEAT_TIMEDOUT_SEC) < DateTime.Now)
                    {
                        Disconnect(TerminalsHb[i]);
                    }
                }

                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// 处理重建包缓存无效包的异步轮询
        /// </summary>
        /// <returns></returns>
        async Task CacheCleaner()
        {
            while (!isExit)
            {
                // The lock is shared with DataPackReceived, so expiry never interleaves with
                // adding a fragment. ToList lets entries be removed inside the loop.
                lock (RebuildDatas)
                foreach (var rebuild in RebuildDatas.ToList())
                    if (rebuild.LastUpdate + TimeSpan.FromSeconds(REBUILD_TIMEDOUT_SEC) < DateTime.Now)
                    {
                        rebuild.Dps.Clear();
                        RebuildDatas.Remove(rebuild);
                    }

                await Task.Delay(2000);
            }
        }

        /// <summary>
        /// 组包与首次处理接收到的数据
        /// </summary>
        async void DataPackReceived()
        {
            DataPack dp;
            while (!isExit)
                try
                {
                    lock (RebuildDatas)
                    if (noProcessDPs.TryDequeue(out dp))
                    {
                        // TotalPackage below 1 marks an unsplit pack, which goes straight to the
                        // processing queue.
                        if (dp.TotalPackage < 1)
                        {
                            dataPacks.Enqueue(dp);
                            // continue skips the 100 ms delay, so a run of unsplit packs drains
                            // without waiting.
                            continue;
                        }

                        // Fragments are joined only if function, Sn, total count and sender all
                        // match. Every listed entry is created and given its first fragment under
                        // the same lock, so Dps[0] exists.
                        RebuildData rebuild = RebuildDatas.Find(i => i.FuncIndex == dp.FuncIndex && i.Sn == dp.Sn && i.TotalPackage == dp.TotalPackage && i.Dps[0].RemoteIP == dp.RemoteIP);
                        if (rebuild == null)
                        {
                            rebuild = new RebuildData(dp.FuncIndex, dp.Sn, dp.TotalPackage);
                            RebuildDatas.Add(rebuild);
                        }
                        rebuild.Dps.Add(dp);
                        rebuild.LastUpdate = DateTime.Now;

                        // Fragments are counted, not checked by position, so a repeated fragment
                        // also counts toward TotalPackage.
                        if (rebuild.TotalPackage == rebuild.Dps.Count)
                        {
                            var complete = DataPack.FromDataPacks(rebuild.Dps);
                            // The joined pack takes the sender of the last fragment, so later
                            // lookups by RemoteIP find the terminal.
                            complete.RemoteIP = dp.RemoteIP;
                            dataPacks.Enqueue(complete);
                            RebuildDatas.Remove(rebuild);
                        }
                    }

                    await Task.Delay(100);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
        }

        public void Start()
        {
            isExit = false;
            Task.Run(tcp.CreateServer);
            Task.Run(RequestProcessAsync);
            Task.Run(HeartBeatProcess);
            Task.Run(CacheCleaner);
            Task.Run(DataPackReceived);
        }

        public void Close()
        {
            // Each loop sees isExit only on its next check, so it may finish one more pass after
            // its delay.
            isExit = true;
            tcp.Close();
        }

        /// <summary>
        /// 服务端发送接口
        /// </summary>
        /// <param name="func"></param>
        /// <param name="datas"></param>
        /// <param name="id"></param>
        public void Send(int func, Dictionary<string, object> datas, string id)
        {
            // Sending to an Id absent from TerminalsHb is only logged, and the call returns
            // without sending.
            var item = TerminalsHb.Find(i => i.Id == id);
            if (item == null)
            {
                Console.WriteLine($"无序号为{id}的终端已掉线，无法发送数据包！");
                return;
            }
            var dps = InterfaceAnalysis.BuildDataPacks(func, datas, item.Ip);
            tcp.SendDataPack(dps);
        }

        /// <summary>
        /// 服务端发送接口
        /// </summary>
        /// <param name="name"></param>
        /// <param name="datas"></param>
        /// <param name="id"></param>
        public void Send(string name, Dictionary<string, object> datas, string id)
        {
            var item = TerminalsHb.Find(i => i.Id == id);
            if (item == null)
            {
                Console.WriteLine($"无序号为{id}的终端已掉线，无法发送数据包！");
                return;
            }
            var dps = InterfaceAnalysis.BuildDataPacks(name, datas, item.Ip);
            Console.WriteLine($"id{id}开始请求接口:{name}");
            tcp.SendDataPack(dps);
            Console.WriteLine($"id{id}接口请求成功:{name}");
        }

        /// <summary>
        /// 处理数据
        /// </summary>
        /// <param name="dp"></param>
        async void DataPackProcess(DataPack dp)
        {
            try
            {
                // While no terminal is connected, every pack is discarded unprocessed.
                if (TerminalsHb.Count > 0)
                {
                    var item = TerminalsHb.Find(i => i.Ip == dp.RemoteIP);
                    // A heartbeat pack only refreshes LastHb. It never triggers an HTTP request or
                    // OnTCPDataReceived.
                    if (dp.FuncIndex == 254)
                    {
                        item.LastHb = DateTime.Now;
                        return;
                    }

                    INTF intf = InterfaceAnalysis.GetINTF(dp.FuncIndex);
                    string funName = intf.Name;
                    string result;
                    // For this interface the first value is sent to intf.Url as a ReportDownDto in
                    // JSON. All other interfaces go through InterfaceAnalysis.HttpRequest.
                    if (funName == "上传采集成果")
                    {
                        ReportDownDto dto = dp.GetValue(0, typeof(ReportDownDto)) as ReportDownDto;

                        var jsonData = JsonUtils.ToJSON(dto, false);
                        result = await NetUtils.HttpRequest(intf.Url, jsonData, intf.Type != 1);
                        Console.WriteLine(result);
                    }
                    else
                    {
                        result = await InterfaceAnalysis.HttpRequest(dp);
                    }
                    Console.WriteLine("处理请求{0}", funName);
                    var data = InterfaceAnalysis.GetDataPackDatas(dp);
                    // The event is raised only after the HTTP request returns. If the request
                    // throws, the exception is logged below and the event is skipped.
                    OnTCPDataReceived?.Invoke(funName, data, TerminalsHb.Find(t => t.Ip == dp.RemoteIP).Id);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("DataPackrocess报错：{0}", e.ToString());
            }
        }

        async void LoadFile(INTF intf, DataPack dp)
        {
            try
            {
                Console.WriteLine("开始上传采集成果");
                ReportDownDto dto = dp.GetValue(0, typeof(ReportDownDto)) as ReportDownDto;

                var jsonData = JsonUtils.ToJSON(dto, false);
                var result = await NetUtils.HttpRequest(intf.Url, jsonData, intf.Type != 1);
                Console.WriteLine(result);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        async void Request(DataPack dp)
        {
            try
            {  
                var result = await InterfaceAnalysis.HttpRequest(dp);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
