/*
 * Tests the two app-signing schemes on the demo sign action. The MD5 scheme takes package, an
 * optional appid, ts and sign from the query, a form or a JSON body, with the sign computed by
 * ExampleHost.Sign over the other values; its errors come back as AppAuthorizationFailed with a
 * numbered message. The HMAC scheme sends X- headers whose sign is HMAC-SHA256 over method, path
 * with query, body hash, timestamp and nonce, and a nonce may be used only once.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using static BrabeRio.ApiAuthorization.Tests.ExampleHost;

namespace BrabeRio.ApiAuthorization.Tests;

[Collection("example")]
public class SignVerifyTests(ExampleHost host)
{
    private readonly HttpClient _client = host.CreateClient();

    /// <summary>
    /// Taken once when the class loads, so every test in the class shares one timestamp in seconds.
    /// </summary>
    private static readonly string Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

    private static Dictionary<string, string> Signed(Dictionary<string, string> parameters, string md5Key = "example-md5-key")
    {
        // The sign is computed before its own key is added, so it covers only the other
        // parameters.
        parameters["sign"] = Sign(parameters, md5Key);
        return parameters;
    }

    [Fact]
    public async Task Md5Sign_FromQueryFormOrJsonBody_Passes()
    {
        var parameters = Signed(new() { ["package"] = "com.braberio.example", ["ts"] = Now });
        var query = await _client.GetAsync("/api/demo/sign?" + string.Join("&", parameters.Select(p => $"{p.Key}={p.Value}")));
        var form = await _client.PostAsync("/api/demo/sign", new FormUrlEncodedContent(parameters));
        var json = await _client.PostAsync("/api/demo/sign", new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(parameters), Encoding.UTF8, "application/json"));
        // With an appid the app is found by it, whatever the package.
        var byAppId = Signed(new() { ["appid"] = "1001", ["package"] = "unknown.package", ["ts"] = Now });
        var appId = await _client.PostAsync("/api/demo/sign", new FormUrlEncodedContent(byAppId));

        foreach (var response in new[] { query, form, json, appId })
        {
            Assert.Equal(0, (int)(await Json(response))["status"]!);
        }
    }

    /// <summary>
    /// Message prefixes by case: no package gives (1); a non-numeric or old ts gives (2); an
    /// unknown package or appid gives (4); no sign gives (5); a sign that does not match gives (7).
    /// </summary>
    [Theory]
    [InlineData("ts=NOW&sign=x", "(1)")]
    [InlineData("package=com.braberio.example&ts=soon&sign=x", "(2)")]
    [InlineData("package=com.braberio.example&ts=1700000000&sign=x", "(2)")]
    [InlineData("package=no.such.app&ts=NOW&sign=x", "(4)")]
    [InlineData("appid=999999&package=com.braberio.example&ts=NOW&sign=x", "(4)")]
    [InlineData("package=com.braberio.example&ts=NOW", "(5)")]
    [InlineData("package=com.braberio.example&ts=NOW&sign=0123456789abcdef0123456789abcdef", "(7)")]
    public async Task Md5Sign_Errors_ComeBackAsResultInfo(string query, string error)
    {
        // NOW becomes the current timestamp, while the fixed 1700000000 stays far older than it.
        var result = await Json(await _client.GetAsync("/api/demo/sign?" + query.Replace("NOW", Now)));

        Assert.Equal((int)ErrorType.AppAuthorizationFailed, (int)result["status"]!);
        Assert.StartsWith(error, (string)result["msg"]!);
    }

    [Fact]
    public async Task Md5Sign_AppWithoutMd5Key_Passes()
    {
        // An app with no MD5Key passes without any sign.
        var result = await Json(await _client.GetAsync("/api/demo/sign?package=com.braberio.nokey&ts=" + Now));

        Assert.Equal(0, (int)result["status"]!);
    }

    private HttpRequestMessage Hmac(string appId, string ts, string? sign = null, string key = "example-md5-key", string package = "com.braberio.nokey",
        string? nonce = null, string body = "{\"userName\":\"bob\"}", string contentType = "application/json")
    {
        nonce ??= Guid.NewGuid().ToString("N");
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/demo/sign?x=1")
        {
            Content = new StringContent(body, Encoding.UTF8, contentType)
        };
        var bodyHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
        // The signed text joins the method, the path with query, the lower-case hex SHA-256 of the
        // body, ts and nonce with newlines, keyed by the app's MD5Key; a sign that is passed in
        // replaces the computed one.
        var canonical = string.Join("\n", "POST", "/api/demo/sign?x=1", bodyHash, ts, nonce);
        request.Headers.Add("X-AppId", appId);
        request.Headers.Add("X-Package", package);
        request.Headers.Add("X-Ts", ts);
        request.Headers.Add("X-Nonce", nonce);
        request.Headers.Add("X-Sign", sign ?? Convert.ToHexStringLower(new HMACSHA256(Encoding.UTF8.GetBytes(key)).ComputeHash(Encoding.UTF8.GetBytes(canonical))));
        return request;
    }

    [Fact]
    public async Task HmacHeaders_RightSignPasses_AndEachErrorHasItsMessage()
    {
        var once = Guid.NewGuid().ToString("N");
        // Uses this nonce once here so that the last error case can replay it.
        Assert.Equal(0, (int)(await Json(await _client.SendAsync(Hmac("1001", Now, nonce: once))))["status"]!);
        // A body that no earlier middleware buffered is read without synchronous IO.
        Assert.Equal(0, (int)(await Json(await _client.SendAsync(Hmac("1001", Now, body: "plain", contentType: "text/plain"))))["status"]!);

        // A blank sign counts as missing. appId 999999 with an unknown package finds no app, while
        // with the default nokey package it reaches an app without a key, which gives App secret
        // missing.
        var errors = new (HttpRequestMessage Request, string Message)[]
        {
            (Hmac("1001", Now, " "), "Sign missing"),
            (Hmac("1001", "later"), "Timestamp invalid"),
            (Hmac("1001", "1700000000"), "Timestamp invalid"),
            (Hmac("999999", Now, package: "no.such.app"), "App not found"),
            (Hmac("999999", Now), "App secret missing"),
            (Hmac("1001", Now, key: "wrong-key"), "Sign mismatch"),
            (Hmac("1001", Now, nonce: once), "Nonce replayed")
        };
        foreach (var (request, message) in errors)
        {
            var result = await Json(await _client.SendAsync(request));
            Assert.Equal((int)ErrorType.AppAuthorizationFailed, (int)result["status"]!);
            Assert.Equal(message, (string)result["msg"]!);
        }
    }
}
