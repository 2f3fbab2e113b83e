// Stand-in for the HTTP task backend: one queue of jobs per collector type. /count answers the
// number of jobs in a queue, /take removes the first job and answers it as { "data": job },
// /upload keeps and prints an uploaded result.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using CommonUtils.Common;
using Newtonsoft.Json.Linq;

namespace TaskApi
{
    public class TaskApiServer
    {
        HttpListener listener = new HttpListener();
        Dictionary<string, List<JToken>> queues;

        public ConcurrentQueue<string> Uploads { get; } = new ConcurrentQueue<string>();

        public TaskApiServer(int port, Dictionary<string, List<JToken>> queues)
        {
            this.queues = queues;
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        public void Stop()
        {
            listener.Stop();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)  //Stop后结束
                {
                    return;
                }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string answer = Answer(context.Request.Url.AbsolutePath, body);
                context.Response.StatusCode = answer == null ? 404 : 200;
                byte[] bytes = Encoding.UTF8.GetBytes(answer ?? "");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        string Answer(string path, string body)
        {
            if (path == "/upload")
            {
                Uploads.Enqueue(body);
                Console.WriteLine("收到采集成果：{0}", body);
                return "ok";
            }
            string collectid = JsonUtils.FromJSON<JObject>(body)?["collectid"]?.ToString() ?? "";
            List<JToken> queue;
            if (!queues.TryGetValue(collectid, out queue))
                queue = new List<JToken>();
            if (path == "/count")
                return queue.Count.ToString();
            if (path == "/take")
            {
                JToken job = queue.Count > 0 ? queue[0] : null;
                if (job != null)
                    queue.RemoveAt(0);
                return JsonUtils.ToJSON(new { data = job });
            }
            return null;
        }
    }
}
