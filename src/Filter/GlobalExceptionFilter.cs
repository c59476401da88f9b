/*
 * Turns an exception escaping an MVC action into a JSON ResultInfo failure. BizException keeps the
 * response's current status code, BadRequestException forces 400 and SingleDeviceException forces
 * 200, each carrying the exception's own status, message and model. Any other exception is logged
 * with the request parameters and answered with a 500 status and ErrorType.SystemError. It is also
 * pushed to the alarm channel unless it is a BadHttpRequestException.
 */
using BrabeRio.ApiAuthorization.Common.Exception;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using BrabeRio.Log.Manager;
using BrabeRio.Tools.Helper;

namespace BrabeRio.ApiAuthorization.Filter
{
    /// <summary>
    /// 全局异常过滤器
    /// </summary>
    public class GlobalExceptionFilter : IExceptionFilter
    {
        /// <summary>
        /// 发生异常时触发
        /// </summary>
        /// <param name="context">上下文</param>
        public void OnException(ExceptionContext context)
        {
            // 检查异常是否已经被处理过，以避免重复处理
            if (!context.ExceptionHandled)
            {
                // 标记异常已被处理，避免异常进一步冒泡
                context.ExceptionHandled = true;

                // 检查异常是否为预期的异常类型
                if (context.Exception is BizException bizex)
                {
                    // 对于BizException类型的异常，生成相应的错误响应结果
                    context.Result = new JsonResult(ResultInfo<object>.Fail(bizex.Status, bizex.Message, bizex.Model));
                    // 直接返回，不需要后续处理
                    return;
                }
                if (context.Exception is BadRequestException badRequest)
                {
                    // 对于BadRequestException类型的异常，设置状态码为400，并生成相应的错误响应结果
                    context.Result = new JsonResult(ResultInfo<object>.Fail(badRequest.Status, badRequest.Message, badRequest.Model));
                    context.HttpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
                    // 直接返回，不需要后续处理
                    return;
                }
                if (context.Exception is SingleDeviceException singleDevice)
                {
                    // 对于SingleDeviceException类型的异常，设置状态码为200，并生成相应的错误响应结果
                    context.Result = new JsonResult(ResultInfo<object>.Fail(singleDevice.Status, singleDevice.Message, singleDevice.Model));
                    context.HttpContext.Response.StatusCode = StatusCodes.Status200OK;
                    // 直接返回，不需要后续处理
                    return;
                }

                // 未知错误直接推送到群里
                Task.Run(() =>
                {
                    // Malformed-request exceptions skip the alarm but still get the log entry and
                    // the 500 response below.
                    if (context.Exception is BadHttpRequestException)
                    {
                        return;
                    }

                    // Runs on the thread pool and is not awaited, so the response does not wait
                    // for the alarm and any error it raises does not reach this filter.
                    AlarmManager.PushGlobalWechat(context.Exception.ToString());
                });

                LogManager.Log.GetLogger(nameof(GlobalExceptionFilter))
                    .Error("全局异常抛出", HttpParaHelper.GetDic(context.HttpContext), context.Exception);
                context.HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                // The raw exception message is placed in the response body, with null as the
                // model.
                context.Result = new JsonResult(ResultInfo<object>.Fail(ErrorType.SystemError, context.Exception.Message, null));

            }
        }
    }
}
