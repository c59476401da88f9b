/*
 * Adds request-body decryption to the ASP.NET Core pipeline when the options allow it. The
 * caller's configureAction edits a fresh default option. If encryption stays enabled, a buffering
 * step is added first, then EncryptionMiddleware.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using BrabeRio.ApiAuthorization.Attribute;
using BrabeRio.ApiAuthorization.Common.Exception;
using BrabeRio.ApiAuthorization.Entities;
using BrabeRio.ApiAuthorization.Repositories;
using BrabeRio.Log.Manager;
using BrabeRio.Tools.Helper;

namespace BrabeRio.ApiAuthorization.MiddleWare
{
    public static class ApplicationBuilderExtensions
    {
        /// <summary>
        /// 使用HttpContext
        /// </summary>
        public static IApplicationBuilder UseHttpContextMiddleware(this IApplicationBuilder builder, Action<MiddlewareOption> configureAction = null)
        {
            // Default builds a new instance on each access, so a caller's changes never leak into
            // other pipelines.
            MiddlewareOption option = MiddlewareOption.Default;
            configureAction?.Invoke(option);

            if (option.IsEnableEncryption)
            {
                // Request buffering is enabled before EncryptionMiddleware runs, so it can rewind
                // and reread the body.
                builder.Use(next => context =>
                {
                    context.Request.EnableBuffering();
                    return next(context);
                });

                builder.UseMiddleware<EncryptionMiddleware>();
            }
            return builder;
        }
    }

    public class MiddlewareOption
    {
        public static MiddlewareOption Default => new MiddlewareOption();

        /// <summary>
        /// 是否启用加密中间件
        /// </summary>
        public bool IsEnableEncryption { get; set; } = true;
    }
}
