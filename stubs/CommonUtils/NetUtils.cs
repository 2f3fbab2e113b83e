// Stand-in for the CommonUtils library: HTTP requests.
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace CommonUtils.Common
{
    public static class NetUtils
    {
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// post为true时POST json，否则GET；返回响应内容
        /// </summary>
        public static async Task<string> HttpRequest(string url, string json, bool post)
        {
            HttpResponseMessage response = post
                ? await client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"))
                : await client.GetAsync(url);
            return await response.Content.ReadAsStringAsync();
        }
    }
}
