/*
 * Hands queued collection jobs to idle terminal machines. OnTCPDataReceived puts a terminal into
 * IdleTerminals when it reports idle, and drops it from BusyTerminals when it reports a job as
 * failed, finished or voided. Run loops about once a second until Program.IsExit. On each pass it
 * copies the idle list and, for each terminal, asks an HTTP interface through InterfaceAnalysis
 * how many jobs wait in each queue the terminal is deployed for. It fetches and sends one job from
 * the first non-empty queue. A terminal that gets a job moves from the idle list to the busy list,
 * and its idle reports are ignored until it reports back.
 */
using Scheduler.Model;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using CommonUtils.Common;
using DataBridge;
using System.Collections.Concurrent;
using DataBridge.TcpProtocol.Models;
using DataBridge.Model;
using DataBridge.Model.TaskModel;

namespace Scheduler.Service
{
    /// <summary>
    /// Singleton whose constructor subscribes to STcpManager's data event, so the first read of
    /// Instance is what starts listening for terminal messages.
    /// </summary>
    class TaskServer
    {
        /// <summary>
        /// The Lists below are changed from TCP callbacks and from the Run loop, each under a lock on itself.
        /// </summary>
        Dictionary<string, ConcurrentQueue<string>> TaskQueue;
        /// <summary>
        /// Terminals that asked for work and have not been sent any yet; filled by
        /// OnTCPDataReceived and emptied by Run after a send.
        /// </summary>
        List<TerminalItem> IdleTerminals;
        /// <summary>
        /// Terminals that were sent a job; an entry leaves by Id when the terminal reports the
        /// job's outcome.
        /// </summary>
        List<TerminalItem> BusyTerminals;

        private static TaskServer instance;
        public static TaskServer Instance
        {
            get
            {
                if (instance == null)
                    instance = new TaskServer();
                return instance;
            }
        }

        private TaskServer()
        {
            TaskQueue = new Dictionary<string, ConcurrentQueue<string>>();
            IdleTerminals = new List<TerminalItem>();
            BusyTerminals = new List<TerminalItem>();
            STcpManager.Instance.OnTCPDataReceived += OnTCPDataReceived;
        }

        /// <summary>
        /// Id is the connection id that TerminalManager stored when the terminal connected; the
        /// idle check and the outcome check both run on every message.
        /// </summary>
        public void OnTCPDataReceived(String fun, Dictionary<String, Object> data, String Id)
        {
            if (fun == "终端报告空闲")  //终端报告自己空闲，请求任务
            {
                // A terminal still holding a job is not put back in the idle list, so it cannot
                // get a second job before reporting on the first.
                if (BusyTerminals.FindIndex(i => i.Id == Id) < 0)  //如果在busy终端里就不处理
                {
                    TerminalItem tItem = TerminalManager.Instance.GetTerminalItem(Id);
                    if (tItem != null)  //加入到空闲设备列表，任务发布线程里扫描发送
                    {
                        // data must hold recentCollected, or the indexer throws
                        // KeyNotFoundException; a non-string value becomes null. Run tries this
                        // queue first for the terminal.
                        tItem.RecentTaskType = data["recentCollected"] as string;
                        // Compares references, so a machine is only added again if TerminalManager
                        // returns a different object for it.
                        lock (IdleTerminals)
                        if (IdleTerminals.Where(a => a == tItem).Count() == 0)
                            IdleTerminals.Add(tItem);
                    }
                    else
                    {
                        Console.WriteLine("TaskServer_OnTCPDataReceived 终端报告空闲 错误 :  Id(" + Id + ")不能找到.");
                    }
                }
            }
            // The lock wraps the whole if, so even messages of other kinds take the BusyTerminals
            // lock.
            lock (BusyTerminals)
            if (fun == "任务失败" || fun == "上报任务完成" || fun == "任务作废")
            {
                // Only the first entry with this Id is removed.
                var removeIndex = BusyTerminals.FindIndex(i => i.Id == Id);
                if (removeIndex >= 0)
                {
                    BusyTerminals.RemoveAt(removeIndex);
                    Console.WriteLine("BusyTerminals删除终端{0}", Id);
                }
            }
        }

        /// <summary>
        /// As async void, the caller cannot await Run or observe an exception thrown inside the
        /// loop.
        /// </summary>
        public async void Run()
        {
            await Task.Run(async () =>
            {
                while (!Program.IsExit)  //采集任务调度
                {
                    // Works on a snapshot so the lock is not held across the awaited HTTP calls;
                    // idle reports arriving meanwhile land in the live list for the next pass.
                    List<TerminalItem> ForEachIdleTerminals = new List<TerminalItem>();
                    lock (IdleTerminals)
                    ForEachIdleTerminals.AddRange(IdleTerminals);
                    List<TerminalItem> afterDels = new List<TerminalItem>();

                    foreach (TerminalItem terminal in ForEachIdleTerminals)
                    {
                        string recent = terminal.RecentTaskType;
                        var cs = DeployS.Instance.GetTerminalDeployTypes(terminal.Id);
                        // A terminal whose deploy list contains basic is skipped and gets no job
                        // here.
                        if (cs.Contains("basic"))
                            continue;
                        // Moves the recently collected type to the front, e.g. deploy list [a, b,
                        // c] with recent c becomes [c, a, b], so the terminal keeps draining the
                        // same queue while it has jobs.
                        if (cs.Contains(recent))
                        {
                            cs.Remove(recent);
                            cs.Insert(0, recent);
                        }

                        foreach (var collectid in cs)  //一次读取一个队列，读不到就挨个读
                        {
                            Console.WriteLine("开始获取任务{0}",collectid);
                            // One count request per queue; the inner loop stops at the first queue
                            // with a positive count.
                            int count = await GetTaskTotalAsync(collectid);
                            if (count > 0)  //如果队列里有任务
                            {
                                // The job sent is the first one taken from this queue.
                                MQParam data = await GetTask(collectid);

                                // The job travels as a JSON string in the taskData field.
                                TerminalManager.Instance.SendTask(terminal.Id, collectid, JsonUtils.ToJSON(data));
                                Console.WriteLine("启动终端{0}的采集器成功{1}",terminal.Id,data.patientId);
                                // Collected for removal after the loop rather than removed from
                                // the idle list while the snapshot is being walked.
                                afterDels.Add(terminal);
                                lock (BusyTerminals)
                                BusyTerminals.Add(terminal);
                                break;
                            }
                        }
                    }
                    lock (IdleTerminals)
                    foreach (TerminalItem terminal in afterDels)
                    {
                        IdleTerminals.Remove(terminal);
                    }
                    await Task.Delay(1000);
                }
            });
        }


        /// <summary>
        /// Serializes an anonymous object and parses it back into a dictionary, the form
        /// BuildDataPacks takes; only the first pack built is sent.
        /// </summary>
        async Task<MQParam> GetTask(string collectid)
        {
            var pa = new
            {
                collectid = collectid
            };
            string json = JsonUtils.ToJSON(pa);
            Dictionary<string, object> data = JsonUtils.FromJSON<Dictionary<string, object>>(json);
            DataPack dp = InterfaceAnalysis.BuildDataPacks("获取单条队列任务", data)[0];
            string request = await InterfaceAnalysis.HttpRequest(dp);

            if (!string.IsNullOrEmpty(request))
            {
                return JsonUtils.FromJSON<TaskDataResponse>(request)?.data;
            }
            // An empty reply yields a new MQParam rather than null; a reply without data gives
            // null.
            return new MQParam();
        }

        async Task<int> GetTaskTotalAsync(string collectid)
        {
            var pa = new { collectid = collectid };
            string json = JsonUtils.ToJSON(pa);
            Dictionary<string, object> data = JsonUtils.FromJSON<Dictionary<string, object>>(json);
            DataPack dp = InterfaceAnalysis.BuildDataPacks("获取队列任务数量", data)[0];
            string result = await InterfaceAnalysis.HttpRequest(dp);

            if (!string.IsNullOrEmpty(result))
            {
                // int.Parse throws on a reply that is not a plain integer, which ends the task
                // running the Run loop.
                return int.Parse(result);
            }
            return 0;
        }
    }
}
