/*
 * Holds the state of one remote terminal: the first class keys it by a given id and tracks its
 * endpoint, latest task type and deployed types; the second keys it by endpoint text and stamps a
 * local-time heartbeat when built.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Scheduler.Model
{
    public class TerminalItem
    {
        public string Id { get; set; }
        public IPEndPoint Ip { get; set; }
        public string RecentTaskType { get; set; }
        public List<string> DeployedTypes { get; set; }

        public TerminalItem(string id, IPEndPoint ip)
        {
            Id = id;
            Ip = ip;
            RecentTaskType = string.Empty;
            DeployedTypes =new List<string>();
        }
    }

    public class TerminalTcpItem
    {
        public static int count = 0;
        public string Id { get; set; }
        public IPEndPoint Ip { get; set; }
        public DateTime LastHb { get; set; }

        public TerminalTcpItem(IPEndPoint ip)
        {
            Id = ip.ToString();
            Ip = ip;
            LastHb = DateTime.Now;
        }

    }
}
