// Stand-in for a terminal device, as a console program: prints every message it receives and
// sends each line typed as "<interface name> <JSON object>".
using System;
using System.Collections.Generic;
using CommonUtils.Common;
using CommonUtils.Managers;

namespace Terminal
{
    class Program
    {
        static void Main(string[] args)
        {
            TerminalClient client = new TerminalClient(ConfigManager.Read("ServerIP"), int.Parse(ConfigManager.Read("TcpListenPort")),
                (name, data) => Console.WriteLine("{0} {1}", name, JsonUtils.ToJSON(data)));
            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                int space = line.IndexOf(' ');
                try
                {
                    string name = space < 0 ? line : line.Substring(0, space);
                    client.Send(name, JsonUtils.FromJSON<Dictionary<string, object>>(space < 0 ? "" : line.Substring(space + 1)) ?? new Dictionary<string, object>());
                }
                catch (Exception e)
                {
                    Console.WriteLine("发送失败：{0}", e.Message);
                }
            }
            client.Close();
        }
    }
}
