using System;
using Scheduler.Service;

namespace Scheduler
{
    class Program
    {
        /// <summary>
        /// 置为true后任务调度结束
        /// </summary>
        public static bool IsExit;

        static void Main(string[] args)
        {
            Start();
            Console.WriteLine("按回车键退出");
            Console.ReadLine();
            IsExit = true;
            STcpManager.Instance.Close();
        }

        /// <summary>
        /// 创建各服务并启动
        /// </summary>
        internal static void Start()
        {
            TerminalManager.Instance.Register();
            new TerminalConfig().Register();
            // Creating the instance subscribes it to received messages; this comes before the link
            // starts so that no early pack request goes unanswered.
            _ = DeployS.Instance;
            TaskServer.Instance.Run();
            STcpManager.Instance.Start();
        }
    }
}
