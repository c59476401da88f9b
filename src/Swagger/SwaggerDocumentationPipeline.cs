/*
 * Mounts Swagger JSON and Swagger UI middleware on an application builder, optionally placing
 * basic-auth middleware in front of each path. The access decision and the routes already mounted
 * live in one PipelineState stored in the builder's Properties. Because of this, configuration is
 * evaluated only on the first Mount call, and later calls skip routes already registered. Protect
 * always runs before UseSwagger or UseSwaggerUI, so the auth middleware sits earlier in the
 * pipeline than the documents it guards.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerUI;

namespace BrabeRio.ApiAuthorization.Swagger
{
    internal static class SwaggerDocumentationPipeline
    {
        private const string StateKey = "BrabeRio.ApiAuthorization.SwaggerDocumentationPipeline";

        internal static IApplicationBuilder Mount(
            IApplicationBuilder app,
            string jsonRoute,
            string uiPrefix,
            string owner,
            bool explicitEntry,
            Action<SwaggerUIOptions> configureUi)
        {
            ArgumentNullException.ThrowIfNull(app);
            PipelineState state = GetState(app);
            // Unavailable means protection was required but the credentials were unusable.
            // Returning here mounts no documents at all rather than serving them unguarded.
            if (state.Access == AccessMode.Unavailable)
            {
                return app;
            }

            // Only the first route segment is guarded, so one auth prefix covers every document.
            // For example, "swagger/{documentName}/swagger.json" gives "/swagger".
            string documentationPath = "/" + jsonRoute.Split('/')[0];
            // This is the key for UiRoutes and GuardedPaths: "swagger", "/swagger" and "swagger/"
            // all give "/swagger". RoutePrefix below still receives the raw uiPrefix.
            string normalizedUiPrefix = "/" + uiPrefix.Trim('/');
            bool mountJson = !state.JsonRoutes.Contains(jsonRoute);
            bool mountUi = !state.UiRoutes.ContainsKey(normalizedUiPrefix);
            // Throws only when the prefix is already mounted, both entries are explicit and the
            // owners differ. A repeat by the same owner, or any non-explicit call, just skips the
            // UI mount.
            if (!mountUi && explicitEntry &&
                state.UiRoutes[normalizedUiPrefix].Explicit &&
                !string.Equals(state.UiRoutes[normalizedUiPrefix].Owner, owner, StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"Swagger UI 路径 {normalizedUiPrefix} 已由另一个显式文档入口占用。");
            }

            if (mountJson)
            {
                Protect(app, state, documentationPath);
                app.UseSwagger(options => options.RouteTemplate = jsonRoute);
                state.JsonRoutes.Add(jsonRoute);
            }

            if (mountUi)
            {
                // With the UseVisionSwagger arguments, the JSON path and the UI prefix are both
                // "/swagger". This second Protect call therefore finds the prefix already guarded
                // and adds no second auth middleware.
                Protect(app, state, normalizedUiPrefix);
                app.UseSwaggerUI(options =>
                {
                    options.RoutePrefix = uiPrefix;
                    // This is applied after RoutePrefix is assigned, so the caller's delegate can
                    // add endpoints and can also overwrite the prefix.
                    configureUi(options);
                });
                state.UiRoutes.Add(normalizedUiPrefix, new(owner, explicitEntry));
            }

            return app;
        }

        private static void Protect(IApplicationBuilder app, PipelineState state, string prefix)
        {
            // Public mode adds no middleware. HashSet.Add returning false stops a prefix that
            // matches case-insensitively from being guarded twice.
            if (state.Access == AccessMode.Protected && state.GuardedPaths.Add(prefix))
            {
                app.UseSwaggerBasicAuth(state.Options, prefix);
            }
        }

        private static PipelineState GetState(IApplicationBuilder app)
        {
            // The first call's state is reused for this builder, so configuration changes after
            // the first Mount are not picked up.
            if (app.Properties.TryGetValue(StateKey, out object? existing))
            {
                return (PipelineState)existing!;
            }

            IServiceProvider services = app.ApplicationServices;
            var log = services.GetService<ILoggerFactory>()?.CreateLogger<SwaggerDocumentationPipelineLog>();
            IConfiguration configuration = SwaggerAuthConfiguration.TryGetConfiguration(
                log,
                services.GetService<IConfiguration>());
            SwaggerAuthOptions? options = services.GetService<IOptions<SwaggerAuthOptions>>()?.Value;
            // An Enabled value from bound options takes precedence. Only when it is null is the
            // raw SwaggerAuthEnabled configuration value read.
            string? raw = options?.Enabled?.ToString()
                ?? SwaggerAuthConfiguration.GetRawValue("SwaggerAuthEnabled", configuration);
            // Only a value that parses as false gives Public, so "False" turns protection off. A
            // missing value, "true" or "no" all stay Protected, and "no" also logs the warning
            // below.
            AccessMode access = bool.TryParse(raw, out bool enabled) && !enabled
                ? AccessMode.Public
                : AccessMode.Protected;
            if (raw is not null && !bool.TryParse(raw, out _))
            {
                log?.LogWarning("SwaggerAuthEnabled 的值无法解析为布尔值，文档继续要求鉴权。");
            }

            SwaggerBasicAuthOptions? authOptions = null;
            if (access == AccessMode.Protected)
            {
                authOptions = SwaggerBasicAuthOptions.FromConfiguration(
                    services.GetService<IHostEnvironment>(),
                    log,
                    configuration,
                    options);
                // A protected pipeline without usable credentials becomes Unavailable instead of
                // falling back to Public.
                if (!authOptions.HasValidCredentialConfiguration())
                {
                    log?.LogError(
                        "Swagger 未启用：认证配置缺失或无效，需要同时提供 SwaggerAuthUsername 与 SwaggerAuthPassword。");
                    access = AccessMode.Unavailable;
                }
            }

            // Options stay null in Public mode, and Protect reads them only when Access is
            // Protected.
            var state = new PipelineState(access, authOptions);
            app.Properties[StateKey] = state;
            return state;
        }

        private sealed class SwaggerDocumentationPipelineLog
        {
        }

        private sealed class PipelineState
        {
            public PipelineState(AccessMode access, SwaggerBasicAuthOptions? options)
            {
                Access = access;
                Options = options;
                // Case-insensitive comparers make "/Swagger" and "/swagger" count as the same
                // route in all three collections.
                JsonRoutes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                UiRoutes = new Dictionary<string, (string Owner, bool Explicit)>(StringComparer.OrdinalIgnoreCase);
                GuardedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            internal AccessMode Access { get; }
            internal SwaggerBasicAuthOptions? Options { get; }
            internal HashSet<string> JsonRoutes { get; }
            internal Dictionary<string, (string Owner, bool Explicit)> UiRoutes { get; }
            internal HashSet<string> GuardedPaths { get; }
        }

        private enum AccessMode
        {
            Protected,
            Public,
            Unavailable
        }
    }
}
