/*
 * Tests of how the API documentation is served and shaped. The checks cover Basic authentication
 * on /api-docs, blocking after repeated failures, access by environment and settings, and the
 * encryption header parameters added to operations. Tests that change settings or count failures
 * start their own ExampleHost, so the shared host is not affected. The last test builds a bare app
 * to check UseVisionSwagger and HttpHeaderFilter on their own.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using BrabeRio.ApiAuthorization.Filter;
using BrabeRio.ApiAuthorization.Swagger;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json.Linq;
using Xunit;
using static BrabeRio.ApiAuthorization.Tests.ExampleHost;

namespace BrabeRio.ApiAuthorization.Tests;

[Collection("example")]
public class SwaggerTests(ExampleHost host)
{
    /// <summary>
    /// Builds a docs request; null credentials send no Authorization header.
    /// </summary>
    private static HttpRequestMessage Docs(string path, string? credentials = "swagger:example-password")
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (credentials != null)
        {
            // Basic auth sends "user:password" encoded as UTF-8 and then Base64.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
        }

        return request;
    }

    [Fact]
    public async Task Development_ServesApiDocsBehindBasicAuth_WithTheEncryptionHeadersOnEveryOperation()
    {
        var client = host.CreateClient();

        var anonymous = await client.SendAsync(Docs("/api-docs/v1/swagger.json", null));
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        // An unauthenticated request gets a Basic challenge.
        Assert.StartsWith("Basic realm=", anonymous.Headers.WwwAuthenticate.ToString());
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Docs("/api-docs/index.html"))).StatusCode);

        var document = await Json(await client.SendAsync(Docs("/api-docs/v1/swagger.json")));
        // Collects the operation objects found under each path.
        var operations = ((JObject)document["paths"]!).Properties().SelectMany(path => ((JObject)path.Value).Properties().Select(o => o.Value)).ToList();
        Assert.NotEmpty(operations);
        // On every operation the header parameters are exactly these two, in this order.
        Assert.All(operations, operation => Assert.Equal(
            new[] { "EncryptionVersion", "EncryptionIgnore" },
            operation["parameters"]!.Where(p => (string)p["in"]! == "header").Select(p => (string)p["name"]!)));
    }

    [Fact]
    public async Task FiveFailures_BlockTheSourceEvenWithRightCredentials()
    {
        // A separate host keeps the failure count away from the shared host's client.
        using var guarded = new ExampleHost();
        var client = guarded.CreateClient();

        for (var i = 0; i < 5; i++)
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Docs("/api-docs/v1/swagger.json", "swagger:wrong"))).StatusCode);
        }

        // After five failures, even the right credentials are refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Docs("/api-docs/v1/swagger.json"))).StatusCode);
    }

    [Theory]
    [InlineData("Development", "SwaggerAuthEnabled=false", "/api-docs/v1/swagger.json", null, HttpStatusCode.OK)]
    [InlineData("Development", "SwaggerAuthRequireHttps=true", "/api-docs/v1/swagger.json", "swagger:example-password", HttpStatusCode.Forbidden)]
    [InlineData("Production", "", "/api-docs/index.html", "swagger:example-password", HttpStatusCode.NotFound)]
    [InlineData("Production", "EnableSwaggerInProduction=true", "/api-docs/index.html", "swagger:example-password", HttpStatusCode.OK)]
    [InlineData("Production", "EnableSwaggerInProduction=true;SwaggerAuthPassword=", "/swagger/v1/swagger.json", null, HttpStatusCode.NotFound)]
    public async Task SwaggerAccess_FollowsEnvironmentAndSettings(string environment, string settings, string path, string? credentials, HttpStatusCode expected)
    {
        using var configured = new ExampleHost { Environment = environment };
        // Settings arrive as "key=value;key=value"; "SwaggerAuthPassword=" splits into the key and
        // an empty string, so the value is set to "".
        foreach (var setting in settings.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            configured.Settings[setting.Split('=')[0]] = setting.Split('=')[1];
        }

        Assert.Equal(expected, (await configured.CreateClient().SendAsync(Docs(path, credentials))).StatusCode);
    }

    [Fact]
    public async Task UseVisionSwagger_ListsEveryDocument_AndHttpHeaderFilterAddsItsHeaderToTheParameters()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        // Authentication is off, so the requests below carry no credentials.
        builder.Configuration["SwaggerAuthEnabled"] = "false";
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen(options =>
        {
            options.SwaggerDoc("one", new OpenApiInfo());
            options.SwaggerDoc("two", new OpenApiInfo());
            options.OperationFilter<HttpHeaderFilter>();
        });
        await using var app = builder.Build();
        // In this app the documents are served under /swagger.
        app.UseVisionSwagger();
        app.MapGet("/ping", (string q) => q);
        await app.StartAsync();
        var client = app.GetTestClient();

        var ui = await client.GetStringAsync("/swagger/index.js");
        Assert.Contains("/swagger/one/swagger.json", ui);
        Assert.Contains("/swagger/two/swagger.json", ui);
        var parameters = (await Json(await client.GetAsync("/swagger/two/swagger.json")))["paths"]!["/ping"]!["get"]!["parameters"]!;
        // The filter adds EncryptionVersion after the action's own parameter q.
        Assert.Equal(new[] { "q", "EncryptionVersion" }, parameters.Select(p => (string)p["name"]!));
    }
}
