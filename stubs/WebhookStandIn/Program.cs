// Stand-in for the WeChat work robot webhook and for Unity/Tool.cs's monitor address, neither of which
// is reachable here: prints each message it receives, sent to it directly or through it as an HTTP
// proxy (the global_http_proxy setting), and answers as the webhook does.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
Console.WriteLine($"Webhook stand-in listening on {builder.Configuration["urls"]}");
app.Run(async context =>
{
    var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
    Console.WriteLine($"{DateTime.Now:O} {context.Request.Method} {context.Request.Host}{context.Request.Path}{context.Request.QueryString}");
    Console.WriteLine(body);
    await context.Response.WriteAsJsonAsync(new { errcode = 0, errmsg = "ok" });
});
app.Run();
