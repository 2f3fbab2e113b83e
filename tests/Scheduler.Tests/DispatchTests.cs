using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CommonUtils.Common;
using DataBridge.Model.TaskModel;
using Newtonsoft.Json.Linq;
using Scheduler.Service;
using Xunit;

namespace Scheduler.Tests
{
    public class DispatchTests : IDisposable
    {
        /// <summary>
        /// Keeps queue keys and pack folders apart from other tests; "basic" keeps its literal name
        /// because TerminalWithBasicDeployedGetsNoJob relies on it.
        /// </summary>
        readonly string suffix = Guid.NewGuid().ToString("N");
        readonly List<string> packs = new List<string>();

        public void Dispose()
        {
            foreach (string type in packs)
                Directory.Delete(Path.Combine(Application.StartupPath + "\\DeployPacks", type), true);
        }

        /// <summary>
        /// A terminal that has fetched the packs of these types, each with a queue of these jobs.
        /// </summary>
        TestTerminal Deployed(params string[] typesAndJobs)
        {
            TestTerminal terminal = new TestTerminal();
            foreach (string typeAndJobs in typesAndJobs)
            {
                string[] parts = typeAndJobs.Split(':');
                string type = parts[0] == "basic" ? "basic" : parts[0] + suffix;
                // Each job is an object whose only field, jzh, is the given number.
                TestServer.Queues[type] = parts.Skip(1).Select(jzh => (JToken)new JObject { { "jzh", jzh } }).ToList();
                // The pack folder must exist before the fetch, or the type is not recorded for the
                // terminal.
                DeployS.Instance.SetFile(type, "a.txt", new byte[] { 1 });
                packs.Add(type);
                terminal.Client.Send("获取压缩的原软件包", new Dictionary<string, object> { { "cType", type } });
                // The type is recorded before the reply is sent, so waiting here makes it deployed
                // before any dispatch.
                Assert.NotNull(terminal.Wait("获取压缩的原软件包"));
            }
            return terminal;
        }

        /// <summary>
        /// Answers "type jzh" for the job sent after the idle report, or null when none comes
        /// within the given seconds.
        /// </summary>
        static string NextJob(TestTerminal terminal, string recent, int seconds = 10)
        {
            terminal.Client.Send("终端报告空闲", new Dictionary<string, object> { { "recentCollected", recent } });
            Dictionary<string, object> task = terminal.Wait("下发任务", seconds);
            return task == null ? null : task["cType"] + " " + JsonUtils.FromJSON<MQParam>((string)task["taskData"]).jzh;
        }

        [Fact]
        public void IdleTerminalGetsTheQueuedJobsOfItsTypesRecentTypeFirst()
        {
            using (TestTerminal terminal = Deployed("x:1", "y:2:3"))
            {
                // With y named as most recent, y's jobs come before x's; after either a completion
                // or a failure report, the next ask still gets a job.
                Assert.Equal("y" + suffix + " 2", NextJob(terminal, "y" + suffix));
                terminal.Client.Send("上报任务完成", new Dictionary<string, object>());
                Assert.Equal("y" + suffix + " 3", NextJob(terminal, "y" + suffix));
                terminal.Client.Send("任务失败", new Dictionary<string, object>());
                Assert.Equal("x" + suffix + " 1", NextJob(terminal, "y" + suffix));
            }
        }

        [Fact]
        public void TerminalWithBasicDeployedGetsNoJob()
        {
            using (TestTerminal terminal = Deployed("basic", "z:1"))
                Assert.Null(NextJob(terminal, "z" + suffix, 3));
        }

        [Fact]
        public void UploadedResultReachesTheBackend()
        {
            using (TestTerminal terminal = new TestTerminal())
            {
                terminal.Client.Send("上传采集成果", new Dictionary<string, object> { { "dto", new { jzh = suffix } } });
                // The backend keeps the raw body; the dto is expected to arrive as compact JSON.
                Assert.True(TestServer.WaitUntil(() => TestServer.Backend.Uploads.Contains("{\"jzh\":\"" + suffix + "\"}")));
            }
        }
    }
}
