/*
 * Tests the static WebHelper calls and Tool.WechatContentPost against LocalServer, a server
 * started on this machine that records each request and, as the asserted strings show, answers
 * with the method and body it received. The status query value is used to get error answers. The
 * last test routes a post through the server by setting the global_http_proxy environment
 * variable.
 */
using System.Net;
using System.Text;
using System.Web;
using BrabeRio.ApiAuthorization.Unity;
using Xunit;

namespace BrabeRio.ApiAuthorization.Tests;

[Collection("example")]
public class WebHelperTests
{
    [Fact]
    public async Task WebHelper_GetsPostsAndPuts_AgainstAServerOnThisMachine()
    {
        await using var server = await LocalServer.StartAsync();
        var url = server.Url + "/api";

        // "GET " is the method followed by an empty body.
        Assert.Equal("GET ", Encoding.UTF8.GetString(WebHelper.GetData(url, out var status)));
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("GET ", WebHelper.GetString(url));
        Assert.Equal(HttpStatusCode.OK, WebHelper.GetStatus(url));
        Assert.Equal("GET ", WebHelper.GetRequest(url));
        Assert.Equal("POST a=1&b=2", WebHelper.Post(url, new Dictionary<string, string> { ["a"] = "1", ["b"] = "2" }, Encoding.UTF8), ignoreCase: true);
        Assert.Equal("POST raw", WebHelper.Post(url, "raw", Encoding.UTF8), ignoreCase: true);
        // [5..] drops "POST "; the key and value read back unchanged, so '&', '=', '+', '%',
        // spaces and é are all encoded.
        var form = HttpUtility.ParseQueryString(WebHelper.Post(url, new Dictionary<string, string> { ["a b"] = "x&y=z+%é" }, Encoding.UTF8)[5..]);
        Assert.Equal("x&y=z+%é", form["a b"]);
        Assert.Equal("POST {\"a\":1}", WebHelper.PostWithJson(url, "{\"a\":1}", Encoding.UTF8, Encoding.UTF8), ignoreCase: true);
        Assert.Equal("PUT {\"a\":1}", WebHelper.PutWithJson(url, "{\"a\":1}", Encoding.UTF8, Encoding.UTF8), ignoreCase: true);
        // The last request, from PutWithJson, was sent as application/json.
        Assert.Equal("application/json", server.Requests.Last().ContentType);
    }

    [Fact]
    public async Task WebHelper_ThrowsOnErrorStatuses()
    {
        await using var server = await LocalServer.StartAsync();

        // Error statuses come out as a WebException with ProtocolError rather than as a return
        // value.
        Assert.Equal(WebExceptionStatus.ProtocolError, Assert.Throws<WebException>(() => WebHelper.GetStatus(server.Url + "/missing?status=404")).Status);
        Assert.Equal(WebExceptionStatus.ProtocolError, Assert.Throws<WebException>(() => WebHelper.GetRequest(server.Url + "/failing?status=500")).Status);
    }

    [Fact]
    public async Task WechatContentPost_ReachesTheMonitorThroughTheGlobalHttpProxy()
    {
        await using var proxy = await LocalServer.StartAsync();
        // The variable applies to the whole process, so the finally block clears it again.
        Environment.SetEnvironmentVariable("global_http_proxy", proxy.Url);
        try
        {
            Assert.StartsWith("POST", Tool.WechatContentPost("robot-key", "hello"), StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            Environment.SetEnvironmentVariable("global_http_proxy", null);
        }

        // Exactly one request reached the proxy, and its Host names the real destination.
        var request = Assert.Single(proxy.Requests);
        Assert.Equal("monitor.example", request.Host);
        Assert.Equal("/api/message/wechaty/type/slient", request.Path);
        Assert.Contains("\"content\":\"hello\"", request.Body);
        Assert.Contains("\"key\":\"robot-key\"", request.Body);
    }
}
