// Stand-in for the HTTP task backend, as a console program: TaskApi.exe <queues.json> [port].
// The file maps each collector type to its list of jobs, e.g. { "ct": [ { "jzh": "1" } ] }.
using System;
using System.Collections.Generic;
using System.IO;
using CommonUtils.Common;
using Newtonsoft.Json.Linq;

namespace TaskApi
{
    class Program
    {
        const int PORT_DEFAULT = 8902;

        static void Main(string[] args)
        {
            var queues = JsonUtils.FromJSON<Dictionary<string, List<JToken>>>(File.ReadAllText(args[0]));
            int port = args.Length > 1 ? int.Parse(args[1]) : PORT_DEFAULT;
            TaskApiServer server = new TaskApiServer(port, queues);
            server.Start();
            Console.WriteLine("任务后台监听端口{0}，按回车键退出", port);
            Console.ReadLine();
            server.Stop();
        }
    }
}
