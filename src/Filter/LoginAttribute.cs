/*
 * Action filter that rejects requests from users who are not logged in or whose session belongs to
 * another device, and otherwise refreshes the member's Redis key lifetime. The disableLogin
 * setting turns off the whole check. Failures are signalled by throwing BizException or
 * SingleDeviceException, which GlobalExceptionFilter turns into JSON failure results.
 */
using BrabeRio.ApiAuthorization.Account;
using BrabeRio.ApiAuthorization.Common.Exception;
using BrabeRio.ApiAuthorization.Unity;
using BrabeRio.CSRedis.Interface;
using BrabeRio.ConfigBase;
using BrabeRio.Core.DependencyInjection;
using BrabeRio.Extend;
using Microsoft.AspNetCore.Mvc.Filters;
using BrabeRio.Log.Manager;

namespace BrabeRio.ApiAuthorization.Filter;

/// <summary>
/// 登录过滤器
/// </summary>
[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
public class LoginAttribute : System.Attribute, IActionFilter, IScoped
{
    /// <summary>
    /// Current
    /// </summary>
    private readonly ICurrentUser _currentUser;

    /// <summary>
    /// RedisProviderFactory
    /// </summary>
    private readonly IRedisProviderFactory _providerFactory;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="currentUser">Current</param>
    public LoginAttribute(ICurrentUser currentUser, IRedisProviderFactory providerFactory)
    {
        _currentUser = currentUser;
        _providerFactory = providerFactory;
    }

    public int Level { get; set; }

    /// <summary>
    /// 允许代理
    /// </summary>
    public bool AllowAgent { get; set; }

    /// <summary>
    /// 需要通过审核
    /// </summary>
    public bool NeedPassAssert { get; set; }

    /// <summary>
    /// Action执行前触发
    /// </summary>
    public void OnActionExecuting(ActionExecutingContext context)
    {
        // Delegates to the virtual ActionExecuting, so a subclass can replace the checks while
        // keeping this filter hook.
        ActionExecuting(context);
    }

    /// <summary>
    /// Action执行前的登录及多设备校验
    /// </summary>
    /// <param name="context">Action上下文</param>
    public virtual void ActionExecuting(ActionExecutingContext context)
    {
        // A true value from the environment or configuration skips the login, device and Redis
        // steps entirely.
        if (ConfigurationHelper.GetEnvOrConfig("disableLogin").ConvertToBoolean())
        {
            return;
        }

        var user = _currentUser.Current;
        if (user == null)
        {
            // GlobalExceptionFilter reports this as a JSON failure with NotLoggedIn and leaves the
            // status code unchanged.
            throw new BizException(string.Empty, new {}, ErrorType.NotLoggedIn);
        }

       
        // The device check is evaluated once here for the log line and again in the condition
        // below, so it runs twice per request.
        LogManager.Log.Info($"ActionExecuting:{RedisKeyManager.CheckSingleDeviceLogin(user.MemberNumber, _currentUser.RequestParams["imei2"])}");
        // 多设备检测
        if (!RedisKeyManager.CheckSingleDeviceLogin(user.MemberNumber, _currentUser.RequestParams["imei2"]))
        {
            // GlobalExceptionFilter maps this exception to HTTP 200, with the
            // LoggedInOnAnotherDevice code in the body.
            throw new SingleDeviceException(ErrorType.LoggedInOnAnotherDevice.ToString(), new {}, ErrorType.LoggedInOnAnotherDevice);
        }

        // 更新redis中key存活状态
        RedisKeyManager.ExpireRedisMemberNumber(user.MemberNumber);

    }

    /// <summary>
    /// Action执行后触发
    /// </summary>
    /// <param name="context">Action上下文</param>
    public void OnActionExecuted(ActionExecutedContext context)
    {
    }
}
