/*
 * Keeps the list of connected terminal machines and sends them control messages. Handlers
 * registered in the constructor add a TerminalItem on each STcpManager connect and remove the
 * items with that id on disconnect, so Terminals follows the live TCP connections. GetTerminalItem
 * looks a terminal up by connection id for TaskServer. RunSpy, StopSpy and SendTask look up a
 * configured interface by name and send a field dictionary to one terminal.
 */
using System;
using System.Collections.Generic;
using CommonUtils.Common;
using Scheduler.Model;
using System.Net;
using System.Windows.Forms;
using System.Collections.Concurrent;
using DataBridge;
using DataBridge.TcpProtocol.Models;

namespace Scheduler.Service
{
    public class TerminalManager
    {
        private static TerminalManager instance;

        public static TerminalManager Instance
        {
            get
            {
                if (instance == null)
                    instance = new TerminalManager();
                return instance;
            }
        }

        private TerminalManager()
        {
            STcpManager.Instance.OnConnected += (string id, IPEndPoint ip) => 
            {
                Console.WriteLine("添加终端ip成功{0},{1}", id, ip);
                // A reconnect under an id already present adds a second item; GetTerminalItem's
                // Find returns the first one.
                Terminals.Add(new TerminalItem(id, ip));
            };
            // Removes every item with this id, including duplicates left by reconnects.
            STcpManager.Instance.OnDisConnected += (string id) => Terminals.RemoveAll(t => t.Id == id);
        }

        private List<TerminalItem> Terminals = new List<TerminalItem>();

        public void Register()
        {
        }

        public TerminalItem GetTerminalItem(string Id)
        {
            foreach(TerminalItem item in Terminals)
            {
                // Logs every known terminal before the lookup; the result is null when no item has
                // this Id.
                Console.WriteLine("终端信息{0},{1}",item.Id,item.Ip);
            }
            return Terminals.Find(t => t.Id == Id);
        }

        public void RunSpy(string iTerminal, string spyKey)  //启动采集器
        {
            int index = DataBridge.InterfaceAnalysis.GetINTFIndex("启动采集器");
            // A missing interface is only logged and the send still happens; this method passes
            // the name to Send, where StopSpy and SendTask pass the index.
            if (index == -1)
                Console.WriteLine("执行操作时出错：配置中找不到对应名称（启动采集器）的接口。");

            Dictionary<string, object> dic = new Dictionary<string, object>()
            {
                {"iTerminal",iTerminal},{"spyKey",spyKey}
            };
            STcpManager.Instance.Send("启动采集器",dic ,iTerminal);
        }

        public void StopSpy(string iTerminal, string spyKey)  //终止采集器
        {

            int index = DataBridge.InterfaceAnalysis.GetINTFIndex("停止采集器");
            if (index == -1)
                Console.WriteLine("执行操作时出错：配置中找不到对应名称（停止采集器）的接口。");

            Dictionary<string, object> dic = new Dictionary<string, object>()
            {
                {"iTerminal",iTerminal},
                {"spyKey",spyKey}
            };
            // The index is passed as found, so -1 reaches Send when the lookup failed.
            STcpManager.Instance.Send(index, dic, iTerminal);
        }

        public void SendTask(string iTerminal, string cType, string taskData) //下发任务
        {
            int index = DataBridge.InterfaceAnalysis.GetINTFIndex("下发任务");
            if (index == -1)
                Console.WriteLine("执行操作时出错：配置中找不到对应名称（下发任务）的接口。");

            // The receiving terminal reads cType to pick the collector and taskData for the job's
            // JSON.
            Dictionary<string, object> dic = new Dictionary<string, object>()
            {
                {"cType",cType},
                {"taskData",taskData}
            };
            STcpManager.Instance.Send(index, dic, iTerminal);
        }
    }
}
