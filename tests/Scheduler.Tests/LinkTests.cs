using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using DataBridge;
using DataBridge.TcpProtocol.Models;
using Scheduler.Model;
using Scheduler.Service;
using Xunit;

namespace Scheduler.Tests
{
    public class LinkTests
    {
        [Fact]
        public void ConnectingTerminalIsToldItsIdListedAndDroppedWhenClosed()
        {
            TestTerminal terminal = new TestTerminal();
            // On connecting, the terminal is told its Id and is listed under it.
            Assert.NotNull(terminal.Id);
            Assert.NotNull(TerminalManager.Instance.GetTerminalItem(terminal.Id));

            terminal.Dispose();
            Assert.True(terminal.Dropped);
            Assert.Null(TerminalManager.Instance.GetTerminalItem(terminal.Id));
            // A repeated disconnect of a terminal no longer listed is passed over.
            STcpManager.Instance.OnDisConnected(terminal.Id);
        }

        [Fact]
        public void TerminalWithoutHeartbeatFor120SecondsIsDisconnected()
        {
            using (TestTerminal terminal = new TestTerminal())
            {
                // The private heartbeat list is read by reflection, which is how the test ages a
                // terminal's last heartbeat.
                var terminalsHb = (List<TerminalTcpItem>)typeof(STcpManager).GetField("TerminalsHb", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(STcpManager.Instance);
                // Set again while listed, since the terminal's first heartbeat may be handled later.
                Assert.True(TestServer.WaitUntil(() =>
                {
                    TerminalTcpItem item = terminalsHb.Find(t => t?.Id == terminal.Id);
                    if (item != null)
                        item.LastHb = DateTime.Now.AddSeconds(-121);
                    return terminal.Dropped;
                }));
                Assert.Null(TerminalManager.Instance.GetTerminalItem(terminal.Id));
                // The terminal leaves the heartbeat list as well.
                Assert.DoesNotContain(terminalsHb, t => t.Id == terminal.Id);
            }
        }

        [Fact]
        public void MessageLargerThanOnePackageArrivesWhole()
        {
            // The JSON {"big":"…"} is 20010 bytes, so it goes as 5 parts of at most 4096 bytes.
            string big = new string('x', 20000);
            ConcurrentQueue<object> got = new ConcurrentQueue<object>();
            Action<string, Dictionary<string, object>, string> handler = (fun, data, id) =>
            {
                if (fun == "任务作废")
                    got.Enqueue(data["big"]);
            };
            using (TestTerminal terminal = new TestTerminal())
            using (TestTerminal other = new TestTerminal())
            {
                STcpManager.Instance.OnTCPDataReceived += handler;
                terminal.Client.Send("任务作废", new Dictionary<string, object> { { "big", big } });
                Assert.True(TestServer.WaitUntil(() => got.Count == 1));

                // Two terminals count their serials alike, so their parts can arrive interleaved under one serial.
                List<DataPack> mine = InterfaceAnalysis.BuildDataPacks("任务作废", new Dictionary<string, object> { { "big", new string('a', 5000) } });
                List<DataPack> others = InterfaceAnalysis.BuildDataPacks("任务作废", new Dictionary<string, object> { { "big", new string('b', 5000) } });
                others.ForEach(dp => dp.Sn = mine[0].Sn);
                for (int i = 0; i < mine.Count; i++)
                {
                    terminal.Client.Send(mine.GetRange(i, 1));
                    // The pauses make the parts arrive in this alternating order.
                    Thread.Sleep(200);
                    other.Client.Send(others.GetRange(i, 1));
                    Thread.Sleep(200);
                }
                Assert.True(TestServer.WaitUntil(() => got.Count == 3));
                // The handler is removed since STcpManager is shared by all tests.
                STcpManager.Instance.OnTCPDataReceived -= handler;
            }
            // The results are sorted so arrival order does not matter; the a, b and x strings sort
            // in that order.
            Assert.Equal(new[] { new string('a', 5000), new string('b', 5000), big }, got.Cast<string>().OrderBy(s => s));
        }

        [Fact]
        public void RunSpyAndStopSpyReachTheTerminal()
        {
            using (TestTerminal terminal = new TestTerminal())
            {
                // RunSpy and StopSpy send the terminal Id and the spy key to that terminal.
                TerminalManager.Instance.RunSpy(terminal.Id, "spyA");
                Dictionary<string, object> run = terminal.Wait("启动采集器");
                Assert.Equal(terminal.Id, run["iTerminal"]);
                Assert.Equal("spyA", run["spyKey"]);

                TerminalManager.Instance.StopSpy(terminal.Id, "spyA");
                Assert.Equal("spyA", terminal.Wait("停止采集器")["spyKey"]);
            }
        }
    }
}
