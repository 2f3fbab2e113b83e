// Stand-in for the DataBridge library: the TCP server that terminals connect to. Each connection
// is one IPEndPoint object, used in every event and as the RemoteIP of every package it sends.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DataBridge.TcpProtocol.Models;

namespace DataBridge.TcpProtocol
{
    public class TcpScheduler
    {
        TcpListener listener;
        ConcurrentDictionary<IPEndPoint, TcpClient> clients = new ConcurrentDictionary<IPEndPoint, TcpClient>();

        public event Action<DataPack> OnDataReceived;
        public event Action<IPEndPoint> OnTcpConnected;
        public event Action<IPEndPoint> OnTcpDisconnected;

        public TcpScheduler(string ip, int port)
        {
            listener = new TcpListener(IPAddress.Parse(ip), port);
        }

        /// <summary>
        /// 开始监听并接受连接，直到Close
        /// </summary>
        public void CreateServer()
        {
            try
            {
                listener.Start();
            }
            catch (SocketException e)
            {
                Console.WriteLine("监听失败：{0}", e.Message);
                return;
            }
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)  //Close后停止
                {
                    return;
                }
                IPEndPoint ip = (IPEndPoint)client.Client.RemoteEndPoint;
                clients[ip] = client;
                OnTcpConnected?.Invoke(ip);
                Task.Run(() => Receive(ip, client));
            }
        }

        void Receive(IPEndPoint ip, TcpClient client)
        {
            try
            {
                BinaryReader reader = new BinaryReader(client.GetStream());
                while (true)
                {
                    DataPack dp = DataPack.Read(reader);
                    dp.RemoteIP = ip;
                    OnDataReceived?.Invoke(dp);
                }
            }
            catch (Exception)
            {
                Drop(ip);
            }
        }

        /// <summary>
        /// 连接断开时移除并通知；已移除的连接不再通知
        /// </summary>
        void Drop(IPEndPoint ip)
        {
            TcpClient client;
            if (clients.TryRemove(ip, out client))
            {
                client.Close();
                OnTcpDisconnected?.Invoke(ip);
            }
        }

        /// <summary>
        /// 主动断开，不触发OnTcpDisconnected
        /// </summary>
        public void UnConnect(IPEndPoint ip)
        {
            TcpClient client;
            if (clients.TryRemove(ip, out client))
                client.Close();
        }

        public void SendDataPack(List<DataPack> dps)
        {
            foreach (DataPack dp in dps)
            {
                TcpClient client;
                if (!clients.TryGetValue(dp.RemoteIP, out client))
                    continue;
                try
                {
                    lock (client)
                    {
                        byte[] bytes = dp.ToBytes();
                        client.GetStream().Write(bytes, 0, bytes.Length);
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    Drop(dp.RemoteIP);
                }
            }
        }

        public void Close()
        {
            listener.Stop();
            foreach (IPEndPoint ip in clients.Keys)
                UnConnect(ip);
        }
    }
}
