/*
 * Acts as an MVC action filter that lets a request through only when its Authorization and Md5Key
 * headers equal values read from configuration. The constructor reads the expected values and the
 * needVerify switch once per instance, so later config changes reach only instances created
 * afterwards. OnActionExecuting hands off to the virtual ActionExecuting, which rejects a request
 * by setting status 400 and throwing BadRequestException, and logs accepted requests that carry a
 * ServerName header.
 */
using BrabeRio.ApiAuthorization.Common.Exception;
using BrabeRio.Core.DependencyInjection;
using BrabeRio.Log.Manager;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Distributed;
using System.Text;
using BrabeRio.Extend;
using BrabeRio.ConfigBase;
using System.Security.Cryptography;

namespace BrabeRio.ApiAuthorization.Attribute
{
    /// <summary>
    /// 拒绝外网请求
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class IntranetGatewayAttribute : System.Attribute, IActionFilter, IScoped
    {
        private static string[] mustKeys;
        private readonly BrabeRio.Log.ILog _log;
        private readonly IDistributedCache _mem;
        private IHttpContextAccessor _httpContext;
        private readonly string _MD5Key;
        private readonly string _authorization;
        private readonly bool needVerify = true; //是否需要验证签名

        public IntranetGatewayAttribute(IDistributedCache mem, IHttpContextAccessor httpContext)
        {
            // An absent or empty needVerify setting counts as true, so checks are switched off
            // only when the setting is given and ConvertToBoolean yields false.
            needVerify = string.IsNullOrEmpty(ConfigurationHelper.GetEnvOrConfig("needVerify")) || ConfigurationHelper.GetEnvOrConfig("needVerify").ConvertToBoolean();
            _MD5Key = ConfigurationHelper.GetEnvOrConfig("Md5Key");
            _authorization = ConfigurationHelper.GetEnvOrConfig("Authorization");
            _httpContext = httpContext;
            _log = LogManager.Log;
            _mem = mem;
        }


        /// <summary>
        /// 是否debug模式
        /// </summary>
        public bool Debug { get; set; }

        /// <summary>
        /// 输出签名
        /// </summary>
        /// <param name="preSign"></param>
        /// <returns></returns>
        private static String Sign(String preSign)
        {
            // MD5 yields 16 bytes and each is written as two lowercase hex digits ("x2"), so the
            // result is always 32 characters, matching the builder's initial capacity.
            StringBuilder result = new StringBuilder(32);
            MD5 hasher = new MD5CryptoServiceProvider();
            byte[] hashcode = hasher.ComputeHash(Encoding.UTF8.GetBytes(preSign));
            for (int i = 0; i < hashcode.Length; i++)
            {
                result.Append(hashcode[i].ToString("x2"));
            }
            return result.ToString();
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            ActionExecuting(context);
        }
        /// <summary>
        /// Virtual so a derived filter can replace or extend the checks while OnActionExecuting
        /// stays the entry point MVC calls.
        /// </summary>
        public virtual void ActionExecuting(ActionExecutingContext context)
        {
            if (!needVerify)
            {
                return;
            }
            if (context.HttpContext.Request == null)
            {
                return;
            }

            var path = context.HttpContext.Request.Path.Value;
            var authorization = context.HttpContext.Request.Headers["Authorization"];
            var md5Key = context.HttpContext.Request.Headers["Md5Key"];
            // ServerName names the internal caller that sent the request.
            var serverName = context.HttpContext.Request.Headers["ServerName"];
            // A missing or empty header is rejected as SystemError before any comparison; the 400
            // status is put on the response before the exception propagates.
            if (string.IsNullOrEmpty(authorization) || string.IsNullOrEmpty(md5Key))
            {
                context.HttpContext.Response.StatusCode= StatusCodes.Status400BadRequest;
                throw new BadRequestException("非法请求", new { }, ErrorType.SystemError);
            }

            // Both headers must equal the configured values exactly; a mismatch in either one is
            // reported as ParameterException.
            if (!md5Key.Equals(_MD5Key) || !authorization.Equals(_authorization))
            {
                context.HttpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
                throw new BadRequestException("MD5错误", new { }, ErrorType.ParameterException);
            }
            // Reached only after both checks pass, so rejected requests are not logged here.
            if (!string.IsNullOrEmpty(serverName))
            {
                LogManager.Log.Info("内部请求", new
                {
                    serverName,
                    path
                });
            }

        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
        }
        /// <summary>
        /// 获取http请求地址 
        /// </summary>
        /// <returns></returns>
        private string GetCompleteUrl()
        {
            // Rebuilds the absolute URL from the accessor's current request in the order scheme,
            // "://", host, PathBase, Path, then the query string including its leading "?".
            return new StringBuilder().Append(_httpContext.HttpContext.Request.Scheme).Append("://")
                                .Append(_httpContext.HttpContext.Request.Host)
                                .Append(_httpContext.HttpContext.Request.PathBase)
                                .Append(_httpContext.HttpContext.Request.Path)
                                .Append(_httpContext.HttpContext.Request.QueryString)
                                .ToString();
        }

    }

}
