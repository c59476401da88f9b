/*
 * Wires the skin feature into an ASP.NET Core host. AddChangeSkin registers a startup filter that
 * runs while the pipeline is being built: it writes path and field mappings for each configured
 * skin other than "default" and then reloads the mapping provider. UseChangeSkin mounts the
 * Swagger UI with one selector entry per skin, or a single "default" entry when no skin is listed.
 * UseChangeSkinCore adds the URI and body middlewares only when the list is non-empty. All three
 * read the list through GetSkins, so the UI, the stored mappings and the middleware agree on which
 * skins exist.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Swashbuckle.AspNetCore.SwaggerUI;
using BrabeRio.ApiAuthorization.MiddleWare;
using BrabeRio.ApiAuthorization.Swagger;
using BrabeRio.Core;
using BrabeRio.Log.Manager;

namespace BrabeRio.ApiAuthorization.Common
{
    /// <summary>
    /// 皮肤模块的启动扩展：集中把"皮肤功能"所需的装配（DI + 中间件 + Swagger 多组 UI）
    /// 从宿主的 Program.cs 中剥离出来，业务层只需 2-3 行调用即可启用/关闭皮肤。
    ///
    /// 典型用法（宿主 Program.cs）：
    /// <code>
    ///   builder.Services.AddChangeSkin();                 // DI注册
    ///   // ... 其它服务注册 ...
    ///   app.UseSwagger();
    ///   app.UseChangeSkin();                               // Swagger UI 多组 selector
    ///   app.UseAuthentication(); app.UseAuthorization();
    ///   app.UseChangeSkinCore();                           // 中间件，仅在配置了皮肤时挂载
    /// </code>
    /// </summary>
    /// <remarks>
    /// 设计意图：
    /// - UI 与中间件解耦：UseChangeSkin() 始终挂载 Swagger selector（无皮肤时回退到 default 文档）；
    ///   只有 UseChangeSkinCore() 在 Skin:SwaggerSkins 非空时才挂载替换中间件。
    /// </remarks>
    public static class ChangeSkinStartupExtensions
    {
        /// <summary>
        /// 解析皮肤列表：读取 Skin:SwaggerSkins 下所有非空值。
        /// </summary>
        internal static string[] GetSkins(IConfiguration cfg)
        {
            // A null configuration yields a null section through cfg?., and the next line turns
            // that into an empty list instead of throwing.
            IConfigurationSection arrSec = cfg?.GetSection("Skin:SwaggerSkins");
            if (arrSec == null) return System.Array.Empty<string>();
            System.Collections.Generic.IEnumerable<IConfigurationSection> children = arrSec.GetChildren();
            if (children == null) return System.Array.Empty<string>();
            var skins = new System.Collections.Generic.List<string>();
            // Children are taken in the order GetChildren returns them. Blank or whitespace values
            // are dropped and duplicates are kept, e.g. values "a", " ", "b", "a" give ["a", "b",
            // "a"].
            foreach (IConfigurationSection c in children)
            {
                if (!string.IsNullOrWhiteSpace(c.Value)) skins.Add(c.Value);
            }
            return skins.ToArray();
        }

        /// <summary>判断是否配置了皮肤（Skin:SwaggerSkins 非空）。</summary>
        internal static bool IsSkinEnabled(IConfiguration cfg) => GetSkins(cfg).Length > 0;

        /// <summary>
        /// 注册 ChangeSkin 模块：仅以单例注入 <see cref="ChangeSkinStartupFilter"/>。
        /// 该过滤器会在管线构建时生成并加载皮肤映射。
        /// </summary>
        public static IServiceCollection AddChangeSkin(this IServiceCollection services)
        {
            // As an IStartupFilter it wraps the host's own pipeline setup, so the filter's mapping
            // work runs before next(app) adds the host's middleware.
            services.AddSingleton<IStartupFilter, ChangeSkinStartupFilter>();
            return services;
        }

        /// <summary>
        /// 挂载 ChangeSkin 的 Swagger UI（多组 selector）。
        /// 只要 Skin:SwaggerSkins 非空就生成多组 UI，否则只显示 default 文档。
        /// 请在 app.UseSwagger()（如已有）之后，UseAuthentication/UseAuthorization 调用【之前】调用本方法。
        /// </summary>
        public static IApplicationBuilder UseChangeSkin(this IApplicationBuilder app)
        {
            // The endpoint URLs added in the callback below follow the same
            // swagger/{documentName}/swagger.json template passed here, so each selector entry
            // points at a document name.
            return SwaggerDocumentationPipeline.Mount(
                app,
                "swagger/{documentName}/swagger.json",
                "swagger",
                nameof(UseChangeSkin),
                true,
                ui =>
                {
                    ui.DocumentTitle = "Vision";
                    ui.DocExpansion(DocExpansion.Full);
                    ui.DefaultModelsExpandDepth(10);
                    ui.DefaultModelExpandDepth(10);
                    // When no skin is configured, GetSkins returns empty → fall back to
                    // default selector so /swagger always shows the original business endpoints.
                    string[] skins = GetSkins(ServiceLocator.App.Configuration);
                    if (skins.Length == 0)
                    {
                        ui.SwaggerEndpoint("/swagger/default/swagger.json", "default");
                    }
                    else
                    {
                        foreach (string skin in skins)
                        {
                            // Each skin is both the document name and the label, e.g. "skinA"
                            // gives /swagger/skinA/swagger.json labelled skinA. A "default" entry
                            // in the list is shown like any other skin, while the startup filter
                            // skips it when generating.
                            ui.SwaggerEndpoint("/swagger/" + skin + "/swagger.json", skin);
                        }
                    }
                });
        }

        /// <summary>
        /// 挂载 ChangeSkin 中间件对。
        /// 未配置皮肤时直接返回，不挂载中间件。
        /// 请在 app.UseAuthentication()/app.UseAuthorization() 之后调用本方法，以便获取 AuthProject/MemberNumber。
        /// </summary>
        public static IApplicationBuilder UseChangeSkinCore(this IApplicationBuilder app)
        {
            // ServiceLocator's configuration is used only when the container returns no
            // IConfiguration.
            IConfiguration cfg = app.ApplicationServices.GetService<IConfiguration>()
                ?? ServiceLocator.App.Configuration;
            // This uses the same non-empty test as ChangeSkinStartupFilter, so with no skins
            // listed neither mappings are generated nor the middleware pair is added.
            if (!IsSkinEnabled(cfg))
            {
                return app;
            }

            // SkinUriMiddleware is added first, so on each request it runs before
            // SkinBodyMiddleware and the body middleware sees what it has already done.
            app.UseMiddleware<SkinUriMiddleware>();
            app.UseMiddleware<SkinBodyMiddleware>();
            return app;
        }
    }

    /// <summary>
    /// ChangeSkin 启动期 IStartupFilter 实现。
    /// 在管线构建时为每个配置的皮肤（default 除外）生成路径与字段映射，并刷新映射缓存。
    /// </summary>
    public class ChangeSkinStartupFilter : Microsoft.AspNetCore.Hosting.IStartupFilter
    {
        /// <inheritdoc />
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        {
            // The returned delegate runs when the host builds the pipeline. Each path through it,
            // whether skins are off, filtered to none, generated, or failed and logged, ends by
            // calling next(app).
            return app =>
            {
                // The generator, the provider and their repositories are resolved inside this
                // scope. It is disposed only after next(app) returns.
                using (var scope = app.ApplicationServices.CreateScope())
                {
                    try
                    {
                        var sp = scope.ServiceProvider;
                        IConfiguration cfg = sp.GetRequiredService<IConfiguration>();
                        var generator = sp.GetRequiredService<SkinMappingGenerator>();
                        var provider = sp.GetRequiredService<ISkinMappingProvider>();

                        if (!ChangeSkinStartupExtensions.IsSkinEnabled(cfg))
                        {
                            // 关闭时不做任何解析/生成/加载，但仍需配置 HTTP 管线
                            next(app);
                            return;
                        }

                        // "default" is removed case-insensitively because GenerateAsync reads its
                        // source document from Skin:Default, which falls back to "default". A list
                        // holding only "default" therefore generates nothing.
                        string[] skins = ChangeSkinStartupExtensions.GetSkins(cfg)
                            .Where(s => !string.Equals(s, "default", StringComparison.OrdinalIgnoreCase))
                            .ToArray();
                        if (skins.Length == 0)
                        {
                            next(app);
                            return;
                        }

                        foreach (string skin in skins)
                        {
                            // Generation blocks synchronously because the pipeline delegate is
                            // synchronous. Skins are handled one after another, and an exception
                            // from any skin skips the remaining skins and the refresh below.
                            generator.GenerateAsync(skin).GetAwaiter().GetResult();
                        }

                        // GenerateAsync already refreshes at the end of each call; this is one
                        // more refresh after every skin has been written.
                        provider.RefreshMappings();
                    }
                    catch (System.Exception ex)
                    {
                        // 安全策略：生成失败不阻断应用启动，只记录错误
                        LogManager.Log.Error("皮肤映射生成失败", ex);
                    }
                    // This line is reached both after success and after a logged failure, so a
                    // mapping error never stops the host's pipeline from being configured.
                    next(app);
                }
            };
        }
    }
}
