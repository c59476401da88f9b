// Example host: does for the library what the maker's framework host does, and no more.
using BrabeRio.ApiAuthorization;
using BrabeRio.ApiAuthorization.Common;
using BrabeRio.ApiAuthorization.MiddleWare;
using BrabeRio.Core;
using BrabeRio.Core.DependencyInjection;
using BrabeRio.CSRedis.Interface;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Diagnostics;
using Newtonsoft.Json;

var builder = WebApplication.CreateBuilder(args);
ServiceLocator.App.Configuration = builder.Configuration;

var startup = new DbStartUp();
startup.ConfigureServices(builder.Services);
// The framework registers its IScoped classes scoped, as themselves and as their own interfaces.
foreach (var type in typeof(DbStartUp).Assembly.GetExportedTypes()
             .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IScoped).IsAssignableFrom(t)))
{
    builder.Services.AddScoped(type);
    foreach (var service in type.GetInterfaces().Where(i => i.Assembly == type.Assembly))
    {
        builder.Services.AddScoped(service, type);
    }
}
builder.Services.AddMemoryCache();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSingleton<IRedisProviderFactory, RedisProviderFactory>();
builder.Services.AddChangeSkin();
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();

var app = builder.Build();
ServiceLocator.App.Services = app.Services;

startup.Configure(app, app.Environment);
app.UseStaticFiles();
app.UseChangeSkin();
app.UseAuthentication();
app.UseChangeSkinCore();
app.UseRouting();
// Exceptions thrown outside MVC (the decryption middleware's) end as ResultInfo JSON.
app.UseExceptionHandler(error => error.Run(context =>
{
    var exception = context.Features.Get<IExceptionHandlerFeature>()?.Error;
    context.Response.ContentType = "application/json";
    return context.Response.WriteAsync(JsonConvert.SerializeObject(ResultInfo.Fail(ErrorType.SystemError, exception?.Message ?? string.Empty)));
}));
app.UseHttpContextMiddleware();
app.MapControllers();
app.Run();
