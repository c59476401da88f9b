// Stand-in for the maker's BrabeRio.Tools (not served by any registry): request parameters,
// the WeChat work robot webhook and the client address.
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace BrabeRio.Tools.Helper
{
    public static class HttpParaHelper
    {
        /// <summary>The request's query, form and top-level JSON-body parameters as strings.</summary>
        public static Dictionary<string, string> GetDic(HttpContext context)
        {
            var dic = new Dictionary<string, string>();
            var request = context.Request;
            foreach (var item in request.Query)
            {
                dic[item.Key] = item.Value.ToString();
            }

            if (request.HasFormContentType)
            {
                foreach (var item in request.ReadFormAsync().GetAwaiter().GetResult())
                {
                    dic[item.Key] = item.Value.ToString();
                }
            }
            else if (request.ContentType?.Contains("json") == true)
            {
                request.EnableBuffering();
                request.Body.Position = 0;
                var json = new StreamReader(request.Body, Encoding.UTF8, false, -1, true).ReadToEndAsync().GetAwaiter().GetResult();
                request.Body.Position = 0;
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in doc.RootElement.EnumerateObject())
                        {
                            dic[prop.Name] = prop.Value.ToString();
                        }
                    }
                }
                catch (System.Text.Json.JsonException)
                {
                }
            }

            return dic;
        }
    }

    public static class WechatRobotHelper
    {
        private static readonly HttpClient Client = new();

        /// <summary>Posts one markdown message in the WeChat work robot's format to url.</summary>
        public static void SendMarkdownMessage(string url, string title, string level, string content, string? key)
        {
            var body = JsonConvert.SerializeObject(new
            {
                msgtype = "markdown",
                markdown = new { content = $"## {title}\n> level: {level}\n> key: {key}\n\n{content}" }
            });
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            using var response = Client.Send(request);
            response.EnsureSuccessStatusCode();
        }
    }
}

namespace BrabeRio.Tools.Utility
{
    public static class Tool
    {
        /// <summary>The first X-Forwarded-For address, else the connection's remote address.</summary>
        public static string? GetIP(HttpContext? context)
        {
            var forwarded = context?.Request.Headers["X-Forwarded-For"].ToString();
            return !string.IsNullOrEmpty(forwarded)
                ? forwarded.Split(',')[0].Trim()
                : context?.Connection.RemoteIpAddress?.ToString();
        }
    }
}
