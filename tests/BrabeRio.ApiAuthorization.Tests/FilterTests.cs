/*
 * Checks the example host's filters over HTTP: the intranet header gate, the needVerify and
 * disableLogin switches, the login and single-device check, global exception mapping with its
 * alarm throttle, model validation messages and the action log. Most tests use the shared host's
 * client. Those needing other settings build their own ExampleHost with Settings and dispose it,
 * which returns ServiceLocator to the shared host. Results are read from the JSON status and msg
 * fields and compared against ErrorType values.
 */
using System.Net;
using System.Reflection;
using System.Text;
using BrabeRio.ApiAuthorization.Model;
using Microsoft.Extensions.Logging;
using Xunit;
using static BrabeRio.ApiAuthorization.Tests.ExampleHost;

namespace BrabeRio.ApiAuthorization.Tests;

[Collection("example")]
public class FilterTests(ExampleHost host)
{
    private readonly HttpClient _client = host.CreateClient();

    /// <summary>
    /// Builds a GET to the intranet action, leaving out either header when it is null;
    /// Authorization is added unvalidated, so any text is sent as-is.
    /// </summary>
    private static HttpRequestMessage Intranet(string? authorization, string? md5Key)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/demo/intranet");
        if (authorization != null)
        {
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
        }

        if (md5Key != null)
        {
            request.Headers.Add("Md5Key", md5Key);
        }

        return request;
    }

    [Fact]
    public async Task IntranetGateway_RefusesMissingOrWrongHeaders_AndPassesTheConfiguredOnes()
    {
        // A missing header gives SystemError, while present but wrong values give
        // ParameterException; every refusal answers 400, and only the configured pair gets 200
        // with status None and an empty msg.
        var cases = new (string? Authorization, string? Md5Key, HttpStatusCode Code, ErrorType Status, string Message)[]
        {
            (null, "intranet-md5-key", HttpStatusCode.BadRequest, ErrorType.SystemError, "非法请求"),
            ("intranet-authorization", null, HttpStatusCode.BadRequest, ErrorType.SystemError, "非法请求"),
            ("intranet-authorization", "wrong", HttpStatusCode.BadRequest, ErrorType.ParameterException, "MD5错误"),
            ("wrong", "intranet-md5-key", HttpStatusCode.BadRequest, ErrorType.ParameterException, "MD5错误"),
            ("intranet-authorization", "intranet-md5-key", HttpStatusCode.OK, ErrorType.None, "")
        };
        foreach (var (authorization, md5Key, code, status, message) in cases)
        {
            var response = await _client.SendAsync(Intranet(authorization, md5Key));
            var result = await Json(response);
            Assert.Equal(code, response.StatusCode);
            Assert.Equal((int)status, (int)result["status"]!);
            Assert.Equal(message, (string)result["msg"]!);
        }
    }

    [Fact]
    public async Task NeedVerifyFalse_LetsUnsignedAndUnheaderedRequestsPass()
    {
        // A host of its own, so turning verification off leaves the shared host untouched; the
        // second request carries no sign at all and still gets status 0.
        using var open = new ExampleHost { Settings = { ["needVerify"] = "false" } };
        var client = open.CreateClient();

        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Intranet(null, null))).StatusCode);
        Assert.Equal(0, (int)(await Json(await client.GetAsync("/api/demo/sign")))["status"]!);
    }

    [Fact]
    public async Task Login_NeedsASignedInMember_BoundToOneDevice()
    {
        // Before signing in, the login action answers NotLoggedIn.
        Assert.Equal((int)ErrorType.NotLoggedIn, (int)(await Json(await _client.GetAsync("/api/demo/login?imei2=device-a")))["status"]!);

        // Signs in with a member number generated for device-a, after which device-a passes
        // repeatedly.
        var member = MemberNumberGenerator.Instance.Generate("device-a").MemberNumber;
        await _client.PostAsync("/api/account/signin?memberNumber=" + member, null);
        Assert.Equal(0, (int)(await Json(await _client.GetAsync("/api/demo/login?imei2=device-a")))["status"]!);
        Assert.Equal(0, (int)(await Json(await _client.GetAsync("/api/demo/login?imei2=device-a")))["status"]!);

        // A second device is refused in the body only: the HTTP status stays 200 while status is
        // LoggedInOnAnotherDevice.
        var other = await _client.GetAsync("/api/demo/login?imei2=device-b");
        Assert.Equal(HttpStatusCode.OK, other.StatusCode);
        Assert.Equal((int)ErrorType.LoggedInOnAnotherDevice, (int)(await Json(other))["status"]!);
    }

    [Fact]
    public async Task DisableLogin_LetsAnonymousRequestsPass()
    {
        // Once disableLogin is true, neither a sign-in nor an imei2 is needed.
        using var open = new ExampleHost { Settings = { ["disableLogin"] = "true" } };

        Assert.Equal(0, (int)(await Json(await open.CreateClient().GetAsync("/api/demo/login")))["status"]!);
    }

    [Fact]
    public async Task GlobalExceptionFilter_MapsEachExceptionToItsStatus_AndAlarmsOnceIn30Minutes()
    {
        await using var webhook = await LocalServer.StartAsync();
        using var alarmed = new ExampleHost { Settings = { ["WechatRobotAlarmUrl"] = webhook.Url + "/cgi-bin/webhook/send" } };
        var client = alarmed.CreateClient();
        // Clears the static time of the last alarm so a throttle window left by earlier tests
        // cannot suppress the first alarm here.
        typeof(AlarmManager).GetField("_lastAlarmDateTime", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

        // Each kind maps to its own HTTP code and ErrorType, and only unexpected exceptions give
        // 500. "other" runs twice so that the second failure falls inside the 30-minute window.
        var cases = new (string Kind, HttpStatusCode Code, ErrorType Status, string Message)[]
        {
            ("biz", HttpStatusCode.OK, ErrorType.GetDataException, "biz failed"),
            ("bad", HttpStatusCode.BadRequest, ErrorType.ParameterException, "bad request"),
            ("single", HttpStatusCode.OK, ErrorType.LoggedInOnAnotherDevice, "other device"),
            ("other", HttpStatusCode.InternalServerError, ErrorType.SystemError, "unexpected failure"),
            ("other", HttpStatusCode.InternalServerError, ErrorType.SystemError, "unexpected failure")
        };
        foreach (var (kind, code, status, message) in cases)
        {
            var response = await client.GetAsync("/api/demo/throw?kind=" + kind);
            var result = await Json(response);
            Assert.Equal(code, response.StatusCode);
            Assert.Equal((int)status, (int)result["status"]!);
            Assert.Equal(message, (string)result["msg"]!);
            if (kind == "other")
            {
                // The alarm is pushed in the background; the first one is stamped once it is sent.
                await webhook.WaitFor(1);
                await Task.Delay(300);
            }
        }

        // Exactly one webhook call despite two unexpected failures, carrying the message in a
        // markdown payload.
        var alarm = Assert.Single(webhook.Requests);
        Assert.Contains("unexpected failure", alarm.Body);
        Assert.Contains("markdown", alarm.Body);

        // Direct pushes are not held back by that window and finish before returning, as both show
        // up at once for a total of 3.
        AlarmManager.PushRobotWechat("robot", LogLevel.Warning, "first");
        AlarmManager.PushRobotWechat("robot", LogLevel.Warning, "second");
        Assert.Equal(3, webhook.Requests.Count);
    }

    [Fact]
    public async Task ModelValidate_ReturnsTheFirstInvalidKeysErrors()
    {
        // Both the out-of-range age and the missing UserName are invalid here; the XOR asserts
        // that the message names exactly one of them, whichever key comes first.
        var response = await _client.PostAsync("/api/demo/echo", new StringContent("{\"age\":500}", Encoding.UTF8, "application/json"));
        var result = await Json(response);

        Assert.Equal((int)ErrorType.ParameterException, (int)result["status"]!);
        var message = (string)result["msg"]!;
        Assert.True(message.Contains("UserName") ^ message.Contains("Age"), message);

        // The valid tag key comes before the invalid UserName key.
        var valid = await Json(await _client.PostAsync("/api/demo/echo?tag=t", new StringContent("{\"age\":5}", Encoding.UTF8, "application/json")));
        Assert.Equal("The UserName field is required.", (string)valid["msg"]!);
    }

    [Fact]
    public async Task ActionLogFilter_LogsPathMethodStatusAndBodies()
    {
        await _client.PostAsync("/api/demo/echo?tag=logged", new StringContent("{\"userName\":\"logged-user\",\"age\":7}", Encoding.UTF8, "application/json"));

        // Picks the entry by its prefix and the user name, since other tests add entries to the
        // same shared Logs queue.
        var entry = Assert.Single(host.Logs, line => line.StartsWith("请求日志记录") && line.Contains("logged-user"));
        Assert.Contains("\"ActionName\":\"/api/demo/echo\"", entry);
        Assert.Contains("\"HttpMethod\":\"POST\"", entry);
        Assert.Contains("\"ResposeStatusCode\":200", entry);
        Assert.Contains("\"QueryString\":\"?tag=logged\"", entry);
        // The request body appears as raw JSON, while the response body is stored as a string
        // inside the logged JSON, so its quotes come out escaped.
        Assert.Contains("\"userName\":\"logged-user\"", entry);
        Assert.Contains("\\\"UserName\\\":\\\"logged-user\\\"", entry);

        // Every property is set to a distinct value, so equal serializations show that Clone
        // copies each one.
        var model = new ApiActionDescriptorModel
        {
            ActionName = "a", ControllerName = "c", RequestIp = "ip", HttpMethod = "m", RequestPort = "p", ExecutTime = 1, Operator = "o",
            OperaTime = DateTime.UnixEpoch, RequestBody = "rb", QueryString = "q", ResposeBody = "sb", ResposeStatusCode = 2, UserId = "u", RealIp = "r", Headers = "h"
        };
        Assert.Equal(Newtonsoft.Json.JsonConvert.SerializeObject(model), Newtonsoft.Json.JsonConvert.SerializeObject(model.Clone()));
    }
}
