/*
 * Integration tests for skins, in which each skin gives the API renamed paths and field names. The
 * renames are generated from the real Swagger document and stored as path and field rows. A
 * provider maps between real and skin names in both directions, and the pipeline lets skin
 * requests reach real actions. Every test shares the "example" collection host, so mappings
 * generated when it starts are seen by all tests. Some tests start their own ExampleHost with
 * changed settings or services to check restarts, warmup and an unskinned host, and one test
 * reloads the shared provider when it finishes.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using BrabeRio.ApiAuthorization.Common;
using BrabeRio.ApiAuthorization.MiddleWare;
using BrabeRio.ApiAuthorization.Entities;
using BrabeRio.ApiAuthorization.Interface;
using BrabeRio.ApiAuthorization.Repositories;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json.Linq;
using Swashbuckle.AspNetCore.Swagger;
using Xunit;
using static BrabeRio.ApiAuthorization.Tests.ExampleHost;

namespace BrabeRio.ApiAuthorization.Tests;

[Collection("example")]
public class SkinTests(ExampleHost host)
{
    /// <summary>
    /// One client per test instance, built from the shared host.
    /// </summary>
    private readonly HttpClient _client = host.CreateClient();

    /// <summary>
    /// Resolves from a new scope on each call, so scoped services are fresh each time while
    /// singletons are the host's own.
    /// </summary>
    private T Get<T>() where T : notnull => host.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Gives the skinA name for a real field name; names with no mapping come back unchanged, as
    /// ReverseLookups shows.
    /// </summary>
    private string SkinField(string field) => Get<ISkinMappingProvider>().MapFieldToSkin("skinA", field);

    /// <summary>
    /// Fetches a named Swagger JSON document, sending Basic credentials because the docs are behind
    /// authentication.
    /// </summary>
    private static async Task<JObject> Document(HttpClient client, string name)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"/swagger/{name}/swagger.json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("swagger:example-password")));
        return await Json(await client.SendAsync(request));
    }

    /// <summary>
    /// Reads every stored path row and keeps only the skinA ones.
    /// </summary>
    private async Task<List<ChangePathInfoEntity>> SkinAPaths() =>
        (await Get<IChangeMappingRepository>().GetAllPathsAsync()).Where(p => p.Type == "skinA").ToList();

    [Fact]
    public async Task Generation_WritesEachSourcePathAndField_OnceAcrossStarts_AndMergesMappingsJson()
    {
        // Generation takes its paths from the "default" document.
        var source = Get<ISwaggerProvider>().GetSwagger("default");
        var paths = await SkinAPaths();
        var fields = (await Get<IChangeMappingRepository>().GetAllFieldsAsync()).Where(f => f.Type == "skinA").Select(f => f.SourceField).ToList();

        // Comparing the two sorted lists shows each source path has exactly one skinA row, with
        // none missing or duplicated.
        Assert.Equal(source.Paths.Keys.OrderBy(k => k), paths.Select(p => p.SourcePath).OrderBy(k => k));
        // Superset(expected, actual) passes only if every stored skinA field is one of these
        // names, compared case-insensitively.
        Assert.Superset(new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "package", "ts", "sign", "imei2", "tag", "userName", "age", "status" }, fields.ToHashSet(StringComparer.OrdinalIgnoreCase));

        // A second host on the same database must leave each row's Id and ToPath as they were, so
        // a restart adds no new rows for known paths.
        using (var again = new ExampleHost())
        {
            // Creating the client starts the host, which runs generation again.
            again.CreateClient();
            Assert.Equal(paths.Select(p => (p.Id, p.ToPath)), (await SkinAPaths()).Select(p => (p.Id, p.ToPath)));
        }

        // mappings.json (ChangeMapping:DbOnly false) adds a skin path beside the generated one.
        var provider = Get<ISkinMappingProvider>();
        Assert.Equal("/api/demo/ignore", provider.MapPathToRealByToPath("/skin-file/ignore"));
        Assert.Equal("/api/demo/ignore", provider.MapPathToRealByToPath(paths.Single(p => p.SourcePath == "/api/demo/ignore").ToPath));
        // Forward mapping returns the file's path rather than the generated one.
        Assert.Equal("/skin-file/ignore", provider.MapPathToSkin("skinA", "/api/demo/ignore"));
    }

    [Fact]
    public async Task SkinRequests_ReachTheRealAction_WithRealNames_AndAnswerInSkinNames()
    {
        var provider = Get<ISkinMappingProvider>();
        var echo = provider.MapPathToSkin("skinA", "/api/demo/echo")!;
        // The body is written with skin field names only.
        var body = new JObject { [SkinField("userName")] = "skin-user", [SkinField("age")] = 9 }.ToString();

        // The query parameter also uses its skin name, and the response is read back through skin
        // names.
        var result = await Json(await _client.PostAsync(echo + $"?{SkinField("tag")}=t", new StringContent(body, Encoding.UTF8, "application/json")));

        Assert.Equal(0, (int)result[SkinField("status")]!);
        Assert.Equal("skin-user", (string)result[SkinField("model")]![SkinField("userName")]!);

        // Signed over the names and values the client sent.
        var parameters = new Dictionary<string, string> { [SkinField("package")] = "com.braberio.example", [SkinField("ts")] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() };
        // Sign is called before the sign key is added, so the signature covers only package and
        // ts.
        parameters[SkinField("sign")] = Sign(parameters);
        // The values here contain no characters that need escaping, so they are joined as they
        // are.
        var query = string.Join("&", parameters.Select(p => $"{p.Key}={p.Value}"));
        var signed = await Json(await _client.GetAsync(provider.MapPathToSkin("skinA", "/api/demo/sign") + "?" + query));

        Assert.Equal(0, (int)signed[SkinField("status")]!);
        // The action answers with the package value, which shows the real action received it under
        // its real name.
        Assert.Equal("com.braberio.example", (string)signed[SkinField("model")]!);
    }

    [Fact]
    public async Task SkinDocuments_RenamePathsAndFields_ButKeepTheDefaultAndTheEncryptionHeaders()
    {
        var skin = await Document(_client, "skinA");
        var real = await Document(_client, "default");
        var echo = (string)Get<ISkinMappingProvider>().MapPathToSkin("skinA", "/api/demo/echo")!;

        // The skin document no longer lists the real path.
        Assert.Null(skin["paths"]!["/api/demo/echo"]);
        var parameters = skin["paths"]![echo]!["post"]!["parameters"]!.Select(p => (string)p["name"]!).ToList();
        // The query parameter is renamed, but both encryption headers keep their names and come
        // after it.
        Assert.Equal(new[] { SkinField("tag"), "EncryptionVersion", "EncryptionIgnore" }, parameters);
        // Schemas are keyed by the full type name; only the property names change.
        var echoSchema = skin["components"]!["schemas"]!["BrabeRio.ApiAuthorization.Example.Controllers.EchoRequest"]!["properties"]!;
        Assert.NotNull(echoSchema[SkinField("userName")]);

        // The default document keeps the real path and field names.
        Assert.NotNull(real["paths"]!["/api/demo/echo"]);
        Assert.NotNull(real["components"]!["schemas"]!["BrabeRio.ApiAuthorization.Example.Controllers.EchoRequest"]!["properties"]!["userName"]);
    }

    [Fact]
    public async Task SwaggerUi_ListsOneEntryPerSkin_OrTheDefaultDocument_AndNoSkinsLeavesRequestsUnchanged()
    {
        // index.js lists the document URLs that the Swagger UI offers.
        async Task<string> Ui(HttpClient client)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/swagger/index.js");
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("swagger:example-password")));
            return await (await client.SendAsync(request)).Content.ReadAsStringAsync();
        }

        var skinned = await Ui(_client);
        Assert.Contains("/swagger/default/swagger.json", skinned);
        Assert.Contains("/swagger/skinA/swagger.json", skinned);

        var echo = Get<ISkinMappingProvider>().MapPathToSkin("skinA", "/api/demo/echo")!;
        // Blanking both configured skin entries leaves this host with no skins.
        using var plain = new ExampleHost { Settings = { ["Skin:SwaggerSkins:0"] = "", ["Skin:SwaggerSkins:1"] = "" } };
        var client = plain.CreateClient();
        var unskinned = await Ui(client);
        Assert.Contains("/swagger/default/swagger.json", unskinned);
        Assert.DoesNotContain("skinA", unskinned);
        // A skin path is unknown to this host, while the real path still works with real field
        // names.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync(echo, new StringContent("{}", Encoding.UTF8, "application/json"))).StatusCode);
        var direct = await client.PostAsync("/api/demo/echo", new StringContent("{\"userName\":\"u\",\"age\":1}", Encoding.UTF8, "application/json"));
        Assert.Equal("u", (string)(await Json(direct))["model"]!["userName"]!);
    }

    [Fact]
    public async Task WarmupHostedService_GeneratesTheConfiguredSkins_AndSignalsCompletion()
    {
        // The old skinWarm rows are cleared, so a count above zero can only come from the warmup.
        await Sql("vision_center", "DELETE FROM ChangePathInfo WHERE Type = @type", ("@type", "skinWarm"));
        var signal = new SkinMappingInitSignal();
        using var warm = new ExampleHost
        {
            Settings = { ["Skin:SwaggerSkins:1"] = "skinWarm" },
            TestServices = services =>
            {
                // Removing the startup filter leaves the hosted service as the only thing that
                // generates, and the shared signal lets the test wait for it.
                services.Remove(services.Single(d => d.ImplementationType == typeof(ChangeSkinStartupFilter)));
                services.AddSingleton<ISkinMappingInitSignal>(signal);
                services.AddHostedService<SkinMappingWarmupHostedService>();
            }
        };
        warm.CreateClient();

        // Wait must return true within ten seconds.
        Assert.True(signal.Wait(TimeSpan.FromSeconds(10)));
        Assert.True(await Sql("vision_center", "SELECT COUNT(*) FROM ChangePathInfo WHERE Type = @type", ("@type", "skinWarm")) > 0);
        var provider = warm.Services.CreateScope().ServiceProvider.GetRequiredService<ISkinMappingProvider>();
        // The generated skin path must resolve back to its skin.
        Assert.Equal("skinWarm", provider.GetSkinByToPath(provider.MapPathToSkin("skinWarm", "/api/demo/echo")!));
    }

    /// <summary>
    /// Returns the same document for any name, so the generator sees only the two paths built
    /// below.
    /// </summary>
    private sealed class FixedDocument(OpenApiDocument document) : ISwaggerProvider
    {
        public OpenApiDocument GetSwagger(string documentName, string? host = null, string? basePath = null) => document;
    }

    [Fact]
    public async Task Obfuscation_IsStable_KeepsRouteTemplates_AndSkipsTheEncryptionHeaders()
    {
        // Both tables are cleared for skinRule, so the first run starts from nothing.
        await Sql("vision_center", "DELETE FROM ChangePathInfo WHERE Type = @type", ("@type", "skinRule"));
        await Sql("vision_center", "DELETE FROM ChangeFieldInfo WHERE Type = @type", ("@type", "skinRule"));
        // A path parameter, a header with a lower-cased encryption name, and a query parameter
        // named EncryptionIgnore.
        var operation = new OpenApiOperation
        {
            Parameters =
            {
                new OpenApiParameter { Name = "id", In = ParameterLocation.Path },
                new OpenApiParameter { Name = "encryptionversion", In = ParameterLocation.Header },
                new OpenApiParameter { Name = "EncryptionIgnore", In = ParameterLocation.Query }
            }
        };
        // "/api/other" has no operations, so it adds a path but no fields.
        var document = new OpenApiDocument
        {
            Paths = new OpenApiPaths
            {
                ["/api/items/{id}"] = new OpenApiPathItem { Operations = { [OperationType.Get] = operation } },
                ["/api/other"] = new OpenApiPathItem()
            }
        };
        using var scope = host.Services.CreateScope();
        var services = scope.ServiceProvider;
        var generator = new SkinMappingGenerator(new FixedDocument(document),
            services.GetRequiredService<IBaseVisionCenterCacheRepository<ChangePathInfoEntity>>(),
            services.GetRequiredService<IBaseVisionCenterCacheRepository<ChangeFieldInfoEntity>>(),
            services.GetRequiredService<ISkinMappingProvider>(), services.GetRequiredService<IConfiguration>());

        var first = await generator.GenerateAsync("skinRule");
        var second = await generator.GenerateAsync("skinRule");
        var provider = services.GetRequiredService<ISkinMappingProvider>();
        var segments = provider.MapPathToSkin("skinRule", "/api/items/{id}")!.Split('/');

        // The first run adds both paths and two fields, id and EncryptionIgnore; the
        // encryptionversion header is not stored.
        Assert.Equal((2, 0, 2), (first.PathsAdded, first.PathsSkipped, first.FieldsAdded));
        // The second run finds everything already present and skips both paths and both fields.
        Assert.Equal((0, 2, 0, 2), (second.PathsAdded, second.PathsSkipped, second.FieldsAdded, second.FieldsSkipped));
        // "/x/y/{id}" splits into "", x, y and "{id}", so there are four segments and the template
        // is kept.
        Assert.Equal(4, segments.Length);
        Assert.Equal("{id}", segments[3]);
        // Both renamed segments are nine lowercase letters or digits.
        Assert.All(segments[1..3], s => Assert.Matches("^[a-z0-9]{9}$", s));
        // The shared "api" segment gets the same skin segment in both paths of one skin.
        Assert.Equal(segments[1], provider.MapPathToSkin("skinRule", "/api/other")!.Split('/')[1]);
        Assert.NotEqual(segments[2], provider.MapPathToSkin("skinA", "/api/demo/echo")!.Split('/')[2]);
        // The header keeps its name; the query parameter named EncryptionIgnore is renamed.
        Assert.Equal("encryptionversion", provider.MapFieldToSkin("skinRule", "encryptionversion"));
        Assert.NotEqual("EncryptionIgnore", provider.MapFieldToSkin("skinRule", "EncryptionIgnore"));
        // The same real field gets a different name in each skin.
        Assert.NotEqual(provider.MapFieldToSkin("skinRule", "id"), provider.MapFieldToSkin("skinA", "id"));
    }

    [Fact]
    public void ReverseLookups_AnswerSkinNames_AndPassUnknownNamesThrough()
    {
        var provider = Get<ISkinMappingProvider>();
        var echo = provider.MapPathToSkin("skinA", "/api/demo/echo")!;

        // Lookup by skin path ignores case.
        Assert.Equal("/api/demo/echo", provider.MapPathToRealByToPath(echo.ToUpperInvariant()));
        Assert.Equal("skinA", provider.GetSkinByToPath(echo));
        Assert.Equal("userName", provider.MapFieldToReal("skinA", SkinField("userName")));
        Assert.Equal("unknown", provider.MapFieldToReal("skinA", "unknown"));
        Assert.Equal("unknown", provider.MapFieldToSkin("skinA", "unknown"));
        // A real path is not a skin path, so the reverse lookup gives null.
        Assert.Null(provider.MapPathToRealByToPath("/api/demo/echo"));
        Assert.Null(provider.GetSkinByToPath("/nowhere"));
        // An unknown skin gives an empty field map, not null.
        Assert.Empty(provider.GetFieldMap("no-such-skin"));
    }

    /// <summary>
    /// Every call through the proxied interface throws a TimeoutException.
    /// </summary>
    private class FailingRepository : DispatchProxy
    {
        protected override object Invoke(MethodInfo? targetMethod, object?[]? args) => throw new TimeoutException("database timeout");
    }

    [Fact]
    public void FailedRefresh_KeepsTheMappingsItHad()
    {
        // RefreshMappings must return without throwing, or the test fails here.
        new SkinMappingProvider(DispatchProxy.Create<IChangeMappingRepository, FailingRepository>(), new ConfigurationBuilder().Build()).RefreshMappings();

        Assert.NotNull(Get<ISkinMappingProvider>().MapPathToSkin("skinA", "/api/demo/echo"));
        Assert.NotEqual("userName", SkinField("userName"));
    }

    [Fact]
    public async Task SkinBody_GivesTheResponseBodyBack_WhenALaterMiddlewareThrows()
    {
        // A bare app: an exception handler, then SkinBodyMiddleware, then an endpoint that always
        // throws.
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        // The middleware gets the shared host's provider instance.
        builder.Services.AddSingleton(Get<ISkinMappingProvider>());
        await using var app = builder.Build();
        app.UseExceptionHandler(error => error.Run(context => context.Response.WriteAsync("handled")));
        app.UseMiddleware<SkinBodyMiddleware>();
        app.Run(_ => throw new InvalidOperationException("later"));
        await app.StartAsync();

        // "handled" can only reach the client if the middleware gives the response body back
        // before the exception handler writes.
        Assert.Equal("handled", await (await app.GetTestClient().GetAsync("/")).Content.ReadAsStringAsync());
    }

    [Fact]
    public void MappingsJson_IsIgnoredUnlessDbOnlyIsFalse()
    {
        // With an empty configuration DbOnly is not set to false, so mappings.json is not loaded.
        var dbOnly = new SkinMappingProvider(Get<IChangeMappingRepository>(), new ConfigurationBuilder().Build());
        try
        {
            dbOnly.RefreshMappings();
            Assert.Null(dbOnly.MapPathToRealByToPath("/skin-file/ignore"));
            Assert.NotEqual("/skin-file/ignore", dbOnly.MapPathToSkin("skinA", "/api/demo/ignore"));
        }
        finally
        {
            // Reloads the host's provider with its own configuration, whether or not the
            // assertions pass.
            Get<ISkinMappingProvider>().RefreshMappings();
        }
    }
}
