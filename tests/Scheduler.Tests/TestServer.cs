using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CommonUtils.Managers;
using Newtonsoft.Json.Linq;
using Scheduler.Service;
using TaskApi;
using Terminal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scheduler.Tests
{
    /// <summary>
    /// The scheduler started once, as Program starts it, with a task backend on loopback.
    /// </summary>
    static class TestServer
    {
        public static readonly Dictionary<string, List<JToken>> Queues = new Dictionary<string, List<JToken>>();
        public static readonly TaskApiServer Backend = new TaskApiServer(8902, Queues);

        static bool started;

        public static void Start()
        {
            lock (Queues)
            {
                if (started)
                    return;
                started = true;
                Backend.Start();
                // Off xunit's context, which would wait for the endless async void TaskServer.Run.
                Task.Run(() => Program.Start()).Wait();
            }
        }

        public static bool WaitUntil(Func<bool> done, int seconds = 10)
        {
            for (int i = 0; i < seconds * 10; i++, Thread.Sleep(100))
                if (done())
                    return true;
            return false;
        }
    }

    /// <summary>
    /// A terminal connected to the test scheduler that keeps what it receives.
    /// </summary>
    class TestTerminal : IDisposable
    {
        public TerminalClient Client;
        public readonly string Id;
        /// <summary>Set once the scheduler has dropped this terminal, after TerminalManager has unlisted it.</summary>
        public volatile bool Dropped;
        readonly BlockingCollection<KeyValuePair<string, Dictionary<string, object>>> received =
            new BlockingCollection<KeyValuePair<string, Dictionary<string, object>>>();

        public TestTerminal()
        {
            TestServer.Start();
            TestServer.WaitUntil(() =>
            {
                try
                {
                    Client = new TerminalClient(ConfigManager.Read("ServerIP"), int.Parse(ConfigManager.Read("TcpListenPort")),
                        (name, data) => received.Add(new KeyValuePair<string, Dictionary<string, object>>(name, data)));
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
            Id = (string)Wait("答复终端号")["iTerminal"];
            STcpManager.Instance.OnDisConnected += id => Dropped |= id == Id;
        }

        /// <summary>
        /// The data of the next message with this name, or null when none comes in time.
        /// </summary>
        public Dictionary<string, object> Wait(string name, int seconds = 10)
        {
            KeyValuePair<string, Dictionary<string, object>> message;
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (received.TryTake(out message, end - DateTime.Now > TimeSpan.Zero ? end - DateTime.Now : TimeSpan.Zero))
                if (message.Key == name)
                    return message.Value;
            return null;
        }

        public void Dispose()
        {
            Client.Close();
            // Waits, so that no later test runs while the scheduler is still unlisting this terminal.
            TestServer.WaitUntil(() => Dropped);
        }
    }
}
