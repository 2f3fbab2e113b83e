using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DataBridge.Models;
using Newtonsoft.Json.Linq;
using Scheduler.Service;
using Xunit;

namespace Scheduler.Tests
{
    public class DeploySTests : IDisposable
    {
        /// <summary>
        /// MD5 of the UTF-8 bytes of "hello", in the lowercase hex that PackInfo produces.
        /// </summary>
        const string HELLO_MD5 = "5d41402abc4b2a76b9719d911017c592";
        /// <summary>
        /// A fresh type per test keeps packs apart, since DeployS is one shared instance over one
        /// folder.
        /// </summary>
        readonly string type = "t" + Guid.NewGuid().ToString("N");
        readonly DeployS deploy = DeployS.Instance;

        public DeploySTests()
        {
            deploy.SetFile(type, "a.txt", Encoding.UTF8.GetBytes("hello"));
        }

        public void Dispose()
        {
            // Removes the whole pack folder along with whatever files the test added.
            Directory.Delete(Path.Combine(Application.StartupPath + "\\DeployPacks", type), true);
        }

        static List<string> EntryNames(byte[] zip)
        {
            using (ZipArchive archive = new ZipArchive(new MemoryStream(zip)))
                return archive.Entries.Select(e => e.FullName).OrderBy(n => n).ToList();
        }

        [Fact]
        public void PackInfosCarryTheMD5OfEachFile()
        {
            // Written and then deleted, so the info must show only a.txt.
            deploy.SetFile(type, "b.txt", new byte[0]);
            deploy.DelFile(type, new List<string> { "b.txt" });

            DeployPackInfo info = deploy.GetAllPacksInfo().Single(i => i.cType == type);
            Assert.Equal(new Dictionary<string, string> { { "a.txt", HELLO_MD5 } }, info.files);
        }

        [Fact]
        public void UpdateHoldsOnlyChangedAndNewFiles()
        {
            deploy.SetFile(type, "b.txt", Encoding.UTF8.GetBytes("changed"));
            deploy.SetFile(type, "c.txt", Encoding.UTF8.GetBytes("new"));
            // a.txt matches and is left out; b.txt has a stale MD5 and c.txt is not held, so both
            // are sent.
            DeployPackInfo held = new DeployPackInfo { cType = type, files = { { "a.txt", HELLO_MD5 }, { "b.txt", HELLO_MD5 } } };

            Assert.Equal(new[] { type + "/b.txt", type + "/c.txt" }, EntryNames(deploy.GetUpdate(new List<DeployPackInfo> { held })));
        }

        [Fact]
        public void GetDeleteNamesTheFilesThePackNoLongerHas()
        {
            DeployPackInfo held = new DeployPackInfo { cType = type, files = { { "a.txt", HELLO_MD5 }, { "gone.txt", HELLO_MD5 } } };
            Assert.Equal(new[] { "gone.txt" }, deploy.GetDelete(held));

            // A type with no pack folder reports every held file.
            held.cType = "no" + type;
            Assert.Equal(new[] { "a.txt", "gone.txt" }, deploy.GetDelete(held));
        }

        [Fact]
        public void TerminalsPackRequestsAreAnsweredAndFetchedTypesDeployed()
        {
            using (TestTerminal terminal = new TestTerminal())
            {
                terminal.Client.Send("请求获取全部终端软件包数据及其校验信息", new Dictionary<string, object>());
                Assert.Contains(((JArray)terminal.Wait("请求获取全部终端软件包数据及其校验信息")["result"]).ToObject<List<DeployPackInfo>>(), i => i.cType == type);

                terminal.Client.Send("获取压缩的原软件包", new Dictionary<string, object> { { "cType", type } });
                // The zip bytes travel as a Base64 string, as Json.NET writes byte arrays.
                Assert.Equal(new[] { "a.txt" }, EntryNames(Convert.FromBase64String((string)terminal.Wait("获取压缩的原软件包")["result"])));
                // Fetching the whole pack records its type for this terminal.
                Assert.Equal(new[] { type }, deploy.GetTerminalDeployTypes(terminal.Id));

                // old.txt is not in the pack: the update sends the missing a.txt, and the delete
                // reply names old.txt.
                DeployPackInfo held = new DeployPackInfo { cType = type, files = { { "old.txt", HELLO_MD5 } } };
                terminal.Client.Send("获取压缩的更新软件包", new Dictionary<string, object> { { "filesInfo", new[] { held } } });
                Assert.Equal(new[] { type + "/a.txt" }, EntryNames(Convert.FromBase64String((string)terminal.Wait("获取压缩的更新软件包")["result"])));

                terminal.Client.Send("返回当前远程终端对装备包是否做删除操作", new Dictionary<string, object> { { "filesInfo", held } });
                Assert.Equal(new[] { "old.txt" }, ((JArray)terminal.Wait("返回当前远程终端对装备包是否做删除操作")["result"]).ToObject<string[]>());
            }
        }
    }
}
