/*
 * Records one info-level log entry per MVC action, holding the request path, controller, host,
 * headers, client address, elapsed time, status code and serialized result. OnActionExecuting
 * starts the shared stopwatch and captures the request parameters. OnActionExecuted then stops it,
 * fills the rest of the same descriptor through GetActionDescriptor and logs it. Both calls must
 * come in that order on the same instance, because the timer and the descriptor live in instance
 * fields. When info logging is off neither step does anything, and the health-check path is
 * dropped only after its descriptor has been built.
 */
using BrabeRio.ApiAuthorization.Common.Exception;
using BrabeRio.Extend;
using MongoDB.Bson;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using System.Diagnostics;
using BrabeRio.Log.Manager;
using BrabeRio.Tools.Helper;
using BrabeRio.ApiAuthorization.Model;

namespace BrabeRio.ApiAuthorization.Filter
{
    /// <summary>
    /// Action日志过滤器
    /// </summary>
    public class ActionLogFilter : IActionFilter
    {
        /// <summary>
        /// Resolved once in the constructor; its IsInfoEnabled flag gates all the timing and
        /// descriptor work below.
        /// </summary>
        private Log.ILog _log;
        private Stopwatch _timer;
        private ApiActionDescriptorModel _descriptor;

        /// <summary>
        /// 构造函数
        /// </summary>
        public ActionLogFilter()
        {
            _log = Log.Manager.LogManager.Log.GetLogger(nameof(ActionLogFilter));
            _descriptor = new ApiActionDescriptorModel();
        }

        /// <summary>
        /// 获取ApiActionDescriptorModel
        /// </summary>
        /// <param name="context">Result信息</param>
        /// <returns>ApiActionDescriptorModel</returns>
        private ApiActionDescriptorModel GetActionDescriptor(ActionExecutedContext context)
        {
            if (context != null)
            {
                _descriptor.ActionName = context.HttpContext.Request.Path;
                // The direct cast expects a controller action descriptor; the ?. only covers a
                // null descriptor.
                _descriptor.ControllerName = ((ControllerActionDescriptor)context.ActionDescriptor)?.ControllerName;
                // Host and port come from the Host header the client sent, not from the socket,
                // and a header without a port gives a null Port, which becomes an empty string.
                _descriptor.RequestIp = context.HttpContext.Request.Host.Host;
                _descriptor.RequestPort = context.HttpContext.Request.Host.Port.ToString();
                _descriptor.HttpMethod = context.HttpContext.Request.Method;
                _descriptor.ExecutTime = _timer.ElapsedMilliseconds;
                _descriptor.OperaTime = DateTime.Now;
                _descriptor.QueryString = context.HttpContext.Request?.QueryString.ToString();
                _descriptor.ResposeBody = GetActionExcutedResponseBody(context);
                _descriptor.ResposeStatusCode = context.HttpContext.Response.StatusCode;
                _descriptor.Headers = context.HttpContext.Request.Headers;
                // 代理ip必须有
                if (context.HttpContext.Request.Headers.ContainsKey("X-Forwarded-For"))
                {
                    // The header is stored verbatim, so a chain of proxies yields a
                    // comma-separated list rather than a single address.
                    _descriptor.RealIp = context.HttpContext.Request.Headers["X-Forwarded-For"].ToString();
                }
                else
                {
                    _descriptor.RealIp = context.HttpContext.Connection.RemoteIpAddress?.ToString();
                }


            }

            return _descriptor;
        }

        /// <summary>
        /// 获取执行过的Action响应body
        /// </summary>
        /// <param name="context">Result信息</param>
        /// <returns>响应body</returns>
        private string GetActionExcutedResponseBody(ActionExecutedContext context)
        {
            // Result types other than ObjectResult and JsonResult, such as a redirect or a file
            // result, leave the body as an empty string.
            string responseBody = "";
            if (context.Result != null)
            {
                if (context.Result is ObjectResult)
                {
                    responseBody = JsonConvert.SerializeObject((context.Result as ObjectResult).Value);
                }

                if (context.Result is JsonResult)
                {
                    responseBody = JsonConvert.SerializeObject((context.Result as JsonResult).Value);
                }
            }
            return responseBody;
        }
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            if (_log.IsInfoEnabled)
            {


                _timer = new Stopwatch();
                _timer.Start();
                ActionExecutedContext done = await next();
                _timer.Stop();
                ApiActionDescriptorModel resultInfoLogModel = GetActionDescriptor(done);

                Log.Manager.LogManager.Log.GetLogger(nameof(ActionLogFilter)).Info("请求日志记录",resultInfoLogModel.ToJson());
            }
        }
        public void OnActionExecuting(ActionExecutingContext context)
        {
            if (_log.IsInfoEnabled)
            {
                _timer = new Stopwatch();
                _timer.Start();
                _descriptor.RequestBody = HttpParaHelper.GetDic(context.HttpContext);
            }
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
            if (_log.IsInfoEnabled)
            {
                _timer.Stop();
                ApiActionDescriptorModel resultInfoLogModel = GetActionDescriptor(context);

                // The comparison is exact and case-sensitive, so for the health-check path the
                // timing and descriptor are still computed but nothing is logged.
                if (resultInfoLogModel.ActionName.Equals("/InterfaceMsg/CheckHealth"))
                {
                    return;
                }

                Log.Manager.LogManager.Log.GetLogger(nameof(ActionLogFilter)).Info("请求日志记录", resultInfoLogModel);
            }
        }
    }
}
