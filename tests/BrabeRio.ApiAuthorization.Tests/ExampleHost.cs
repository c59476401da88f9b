/*
 * Hosts the example program for the tests and gives them helpers around it. ExampleHost is the
 * shared fixture: its Environment, Settings and TestServices are applied in ConfigureWebHost when
 * the first client is created, and log lines of Information or above are gathered in Logs. The
 * static helpers query the databases directly, parse JSON answers and compute the MD5 sign that
 * the sign checks expect. LocalServer is a throwaway HTTP endpoint that records what the program
 * sends out, such as alarm webhooks.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using BrabeRio.ConfigBase;
using BrabeRio.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrabeRio.ApiAuthorization.Tests;

/// <summary>
/// The example program on a test server against the README's MariaDB, with Settings over its
/// appsettings.json. Disposing it gives the framework's ServiceLocator back to the host before it.
/// </summary>
public sealed class ExampleHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// Read when the factory is constructed, before its host starts, so Dispose can put back
    /// whatever the locator held then.
    /// </summary>
    private readonly IConfiguration? _configuration = ServiceLocator.App.Configuration;
    private readonly IServiceProvider? _services = ServiceLocator.App.Services;

    public string Environment { get; init; } = "Development";

    /// <summary>
    /// Fill this before the first CreateClient, because ConfigureWebHost runs only once, when the
    /// server is built.
    /// </summary>
    public Dictionary<string, string?> Settings { get; } = new();

    public Action<Microsoft.Extensions.DependencyInjection.IServiceCollection>? TestServices { get; init; }

    public ConcurrentQueue<string> Logs { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment(Environment);
        foreach (var (key, value) in Settings)
        {
            builder.UseSetting(key, value);
        }

        // Every logger category gets the same LogCapture, so all messages land in one queue in
        // arrival order.
        builder.ConfigureLogging(logging => logging.AddProvider(new LogCapture(Logs)));
        if (TestServices != null)
        {
            builder.ConfigureServices(TestServices);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The host is torn down first, and only then are the locator values captured at
        // construction restored.
        base.Dispose(disposing);
        ServiceLocator.App.Configuration = _configuration;
        ServiceLocator.App.Services = _services;
    }

    public static async Task<JObject> Json(HttpResponseMessage response) => JObject.Parse(await response.Content.ReadAsStringAsync());

    /// <summary>Runs SQL with parameters on a database of the server entry that the settings name.</summary>
    public static async Task<long> Sql(string database, string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new MySqlConnection(ConfigurationHelper.GetConnectionString(database, "DBCenter", "0"));
        await connection.OpenAsync();
        await using var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        // ExecuteScalar returns the first column of the first row, so COUNT(*) yields the count,
        // and statements with no result set yield 0 through the fallback.
        return Convert.ToInt64(await command.ExecuteScalarAsync() ?? 0L);
    }

    /// <summary>
    /// Gives lower-case hex of the MD5 of the UTF-8 bytes, 32 characters. For package=a and ts=1,
    /// Sign below hashes "a1example-md5-key"; values are ordered by key in ordinal order, so
    /// upper-case keys sort before lower-case ones.
    /// </summary>
    public static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>The MD5 scheme's sign: the values ordered by key, joined, plus the app's MD5Key, lower-cased.</summary>
    public static string Sign(IDictionary<string, string> parameters, string md5Key = "example-md5-key") =>
        Md5((string.Concat(parameters.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value)) + md5Key).ToLower());

    /// <summary>
    /// Acts as its own provider and as the logger for every category; scopes are ignored, and
    /// Information and above is queued as the formatted message only, without level or category.
    /// </summary>
    private sealed class LogCapture(ConcurrentQueue<string> logs) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            logs.Enqueue(formatter(state, exception));

        public void Dispose()
        {
        }
    }
}

/// <summary>
/// Ties the "example" collection name to one ExampleHost, created once and shared by every class
/// marked with it.
/// </summary>
[CollectionDefinition("example")]
public class ExampleCollection : ICollectionFixture<ExampleHost>
{
}

/// <summary>A small HTTP server on this machine: records each request and answers with its method and body.</summary>
public sealed class LocalServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    /// <summary>
    /// Private, so a server is only obtained already started, through StartAsync.
    /// </summary>
    private LocalServer(WebApplication app) => _app = app;

    public ConcurrentQueue<(string Method, string Host, string Path, string ContentType, string Body)> Requests { get; } = new();

    /// <summary>
    /// Gives the address the server really bound, which is only valid after StartAsync, because the
    /// OS replaces port 0 with a real port.
    /// </summary>
    public string Url => _app.Urls.First();

    public static async Task<LocalServer> StartAsync()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS pick a free port, so repeated or concurrent servers do not clash.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var server = new LocalServer(builder.Build());
        server._app.Run(async context =>
        {
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            server.Requests.Enqueue((context.Request.Method, context.Request.Host.Host, context.Request.Path, context.Request.ContentType ?? "", body));
            // A status query value sets the response code, e.g. ?status=500; otherwise the answer
            // is 200.
            context.Response.StatusCode = int.TryParse(context.Request.Query["status"], out var status) ? status : 200;
            await context.Response.WriteAsync($"{context.Request.Method} {body}");
        });
        await server._app.StartAsync();
        return server;
    }

    public async Task<bool> WaitFor(int count)
    {
        // Polls every 50 ms up to 100 times, about 5 seconds, and returns false if the count is
        // still short by then.
        for (var i = 0; i < 100 && Requests.Count < count; i++)
        {
            await Task.Delay(50);
        }

        return Requests.Count >= count;
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
