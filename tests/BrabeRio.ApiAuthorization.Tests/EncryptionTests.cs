/*
 * Sends bodies through the example host's encryption middleware in both envelope versions and
 * checks what reaches model binding. V1 and V2 build ciphertexts as a client would, Post attaches
 * the optional EncryptionVersion and EncryptionIgnore headers, and the tests read the echoed model
 * or the failure message from the JSON answer. The cases cover decryptions that pass, decryption
 * that is skipped, and requests the middleware must refuse.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;
using static BrabeRio.ApiAuthorization.Tests.ExampleHost;

namespace BrabeRio.ApiAuthorization.Tests;

[Collection("example")]
public class EncryptionTests(ExampleHost host)
{
    /// <summary>
    /// 35 bytes of UTF-8, sent as-is for plain requests and used as the input to both ciphers.
    /// </summary>
    private const string Plain = "{\"userName\":\"secret-user\",\"age\":30}";

    private readonly HttpClient _client = host.CreateClient();

    /// <summary>EncryptionVersion 1.0.0: AES-256-CBC under the middleware's key and IV, Base64.</summary>
    private static string V1(string plain)
    {
        using var aes = Aes.Create();
        // PadRight fills the key with spaces to 32 characters, an AES-256 key, and the IV to 16
        // characters, the AES block size.
        var key = Encoding.UTF8.GetBytes("YOUR_AES_SECRET_KEY".PadRight(32));
        var iv = Encoding.UTF8.GetBytes("YOUR_AES_IV".PadRight(16));
        return Convert.ToBase64String(aes.CreateEncryptor(key, iv).TransformFinalBlock(Encoding.UTF8.GetBytes(plain), 0, plain.Length));
    }

    /// <summary>EncryptionVersion 2.0.0: the envelope the README describes.</summary>
    private static string V2(string plain, int appId = 1001, string key = "example-encryption-key")
    {
        // The GCM key is the SHA-256 of the key string, 32 bytes, and a 12-byte random nonce and a
        // 16-byte tag frame the ciphertext; for Plain, 12 + 35 + 16 = 63 bytes become 84 Base64
        // characters in the data field.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var data = Encoding.UTF8.GetBytes(plain);
        var cipher = new byte[data.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 16);
        aes.Encrypt(nonce, data, cipher, tag);
        return $"{{\"appId\":{appId},\"data\":\"{Convert.ToBase64String([.. nonce, .. cipher, .. tag])}\"}}";
    }

    private Task<HttpResponseMessage> Post(string path, string body, string? version, string? ignore = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        // Headers are only added when given, so null sends a request with no version header or no
        // ignore header.
        if (version != null)
        {
            request.Headers.Add("EncryptionVersion", version);
        }

        if (ignore != null)
        {
            request.Headers.Add("EncryptionIgnore", ignore);
        }

        return _client.SendAsync(request);
    }

    [Fact]
    public async Task EncryptedBodies_AreDecryptedBeforeModelBinding()
    {
        var v1 = await Json(await Post("/api/demo/echo", V1(Plain), "1.0.0"));
        // The force action's model wraps the decrypted request together with the envelope's appId,
        // hence the nested paths below.
        var v2 = await Json(await Post("/api/demo/force", V2(Plain), "2.0.0"));

        Assert.Equal("secret-user", (string)v1["model"]!["userName"]!);
        Assert.Equal("secret-user", (string)v2["model"]!["request"]!["userName"]!);
        Assert.Equal(1001, (int)v2["model"]!["appId"]!);
    }

    [Fact]
    public async Task IgnoredRequests_KeepTheirPlainBodies()
    {
        // The ignore action keeps a plain body despite a version header, and the EncryptionIgnore
        // header does the same on the echo action.
        var ignoredAction = await Json(await Post("/api/demo/ignore", Plain, "1.0.0"));
        var ignoredHeader = await Json(await Post("/api/demo/echo", Plain, "2.0.0", ignore: "1"));

        Assert.Equal("secret-user", (string)ignoredAction["model"]!["userName"]!);
        Assert.Equal("secret-user", (string)ignoredHeader["model"]!["userName"]!);
    }

    [Fact]
    public async Task ForcedActions_AndBadBodies_EndInVerificationFailed()
    {
        // In order: a forced action with no version header; a forced action where the ignore
        // header does not bypass forcing; a valid v1 body to the forced action; a plain body sent
        // as 2.0.0; a data field that is not Base64; a wrong key, so the GCM tag check fails;
        // appId 1002 under the key that works for 1001; and appId 999999.
        var responses = new[]
        {
            await Post("/api/demo/force", Plain, null),
            await Post("/api/demo/force", Convert.ToBase64String(new byte[32]), "1.0.0", ignore: "1"),
            await Post("/api/demo/force", V1(Plain), "1.0.0"),
            await Post("/api/demo/echo", Plain, "2.0.0"),
            await Post("/api/demo/echo", "{\"appId\":1001,\"data\":\"not base64\"}", "2.0.0"),
            await Post("/api/demo/echo", V2(Plain, key: "wrong-key"), "2.0.0"),
            await Post("/api/demo/echo", V2(Plain, appId: 1002), "2.0.0"),
            await Post("/api/demo/echo", V2(Plain, appId: 999999), "2.0.0")
        };

        // The forced v1 request passes; every other one fails in the middleware.
        Assert.Equal("secret-user", (string)(await Json(responses[2]))["model"]!["request"]!["userName"]!);
        foreach (var response in responses.Where((_, i) => i != 2))
        {
            Assert.Equal("验证失败", (string)(await Json(response))["msg"]!);
        }
    }
}
