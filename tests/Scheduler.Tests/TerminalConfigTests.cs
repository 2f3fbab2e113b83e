using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CommonUtils.Common;
using DataBridge.Models;
using Xunit;

namespace Scheduler.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts from freshly written files
    /// and leaves none behind.
    /// </summary>
    public class TerminalConfigTests : IDisposable
    {
        static readonly string[] files =
        {
            Application.StartupPath + "\\TerminalTypeConfig.json",
            Application.StartupPath + "\\TerminalNameConfig.json",
            Application.StartupPath + "\\TerminalConfigValue.json"
        };

        public TerminalConfigTests()
        {
            // Type "a" holds two entries, so reads show that order inside one block is kept.
            File.WriteAllText(files[0], "[{CType:'a',CList:[{CName:'n',CValue:'a1'},{CName:'m',CValue:'a2'}]},{CType:'b',CList:[{CName:'n',CValue:'b1'}]}]");
            File.WriteAllText(files[1], "[{CIndex:1,CList:[{CName:'n',CValue:'i1'}]},{CIndex:2,CList:[{CName:'n',CValue:'i2'}]}]");
            File.WriteAllText(files[2], "[{CName:'n',CValue:'c'}]");
        }

        public void Dispose()
        {
            foreach (string file in files)
                File.Delete(file);
        }

        static List<string> Values(string json)
        {
            return JsonUtils.FromJSON<List<TerminalConfigValue>>(json).Select(v => v.CValue).ToList();
        }

        [Fact]
        public void ReadGivesTypeThenNumberThenSharedSettings()
        {
            // Expected order is the type block, then the number block, then the shared list.
            Assert.Equal(new[] { "a1", "a2", "i1", "c" }, Values(new TerminalConfig().Read("a", 1)));
        }

        [Fact]
        public void FirstStartCreatesFilesThatReadAsEmpty()
        {
            // Deleting the files first stands in for a first start with no configuration present.
            Dispose();
            Assert.Empty(Values(new TerminalConfig().Read("a", 1)));
        }

        [Fact]
        public void SetChangesOneExistingEntryAtEachLevel()
        {
            TerminalConfig config = new TerminalConfig();
            config.Set(ConfigType.NORMAL, "b", "n", "B");
            config.Set(ConfigType.SPECIAL, "2", "n", "I");
            config.Set(ConfigType.COMMON, null, "n", "C");

            Assert.Equal(new[] { "a1", "a2", "i1", "C" }, Values(config.Read("a", 1)));
            Assert.Equal(new[] { "B", "I", "C" }, Values(config.Read("b", 2)));
        }

        [Fact]
        public void RemoveKeepsTheBlocksAfterTheMatchedOne()
        {
            TerminalConfig config = new TerminalConfig();
            config.Remove(ConfigType.NORMAL, "a", "n");
            config.Remove(ConfigType.SPECIAL, "1", "n");

            // Only the matched block loses its "n" entry; type "b" and number 2 stay whole.
            Assert.Equal(new[] { "a2", "c" }, Values(config.Read("a", 1)));
            Assert.Equal(new[] { "b1", "i2", "c" }, Values(config.Read("b", 2)));
        }

        [Fact]
        public void ReadAllConfigListsAllThreeLevels()
        {
            List<ConfigModel> all = new TerminalConfig().ReadAllConfig();
            // COMMON has no terminal name, so the join leaves a double space there.
            Assert.Equal(new[] { "NORMAL a n a1", "NORMAL a m a2", "NORMAL b n b1", "SPECIAL 1 n i1", "SPECIAL 2 n i2", "COMMON  n c" },
                all.Select(c => string.Join(" ", c.type, c.tName, c.name, c.value)));
        }

        [Fact]
        public void TerminalsSettingsRequestIsAnsweredWithItsSettings()
        {
            using (TestTerminal terminal = new TestTerminal())
            {
                terminal.Client.Send("请求终端配置", new Dictionary<string, object> { { "cType", "b" }, { "cIndex", 2 } });
                Assert.Equal(new[] { "b1", "i2", "c" }, Values((string)terminal.Wait("请求终端配置")["result"]));
            }
        }
    }
}
