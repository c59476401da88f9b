/*
 * Sends error alerts as Markdown messages to a WeChat Work group robot webhook, read from
 * configuration with a built-in fallback address. PushGlobalWechat throttles through one static
 * timestamp shared by the whole process, while PushRobotWechat sends on every call. Both log and
 * swallow any exception, so a failed alert never reaches the caller.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.CompilerServices;
using BrabeRio.ConfigBase;
using BrabeRio.Log.Manager;
using BrabeRio.Tools.Helper;

namespace BrabeRio.ApiAuthorization;

public class AlarmManager
{
    /// <summary>
    /// Null until the first throttled alert goes out, and holds local time. It is shared by all
    /// callers in the process and written only by SetLastAlarmDateTime.
    /// </summary>
    private static DateTime? _lastAlarmDateTime;
    public static void SetLastAlarmDateTime()
    {
        _lastAlarmDateTime = DateTime.Now;
    }
    
    public static DateTime? GetLastAlarm => _lastAlarmDateTime;
    
    #region 推送微信异常
    // One caller at a time, so concurrent alerts cannot all pass the check before the time is set.
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void PushGlobalWechat(string content)
    {
        try
        {
            // The first alert ever is sent at once and then timestamped, so the check below sees
            // about zero elapsed minutes and does not send it a second time.
            if (!_lastAlarmDateTime.HasValue)
            {
                var url = ConfigurationHelper.GetEnvOrConfig("WechatRobotAlarmUrl") ?? "https://qyapi.weixin.qq.com/cgi-bin/webhook/send?key=YOUR_WEBHOOK_KEY";
                WechatRobotHelper.SendMarkdownMessage(url, "全局异常", LogLevel.Error.ToString(),content,
                    ConfigurationHelper.GetEnvOrConfig("PushWechatKey"));
                SetLastAlarmDateTime();
            }
            
            
            // Later alerts go out only after more than 30 minutes since the last send. An alert 20
            // minutes after the previous one is dropped; one 31 minutes after is sent and restarts
            // the window.
            if ((DateTime.Now - _lastAlarmDateTime.Value).TotalMinutes > 30)
            {
                var url = ConfigurationHelper.GetEnvOrConfig("WechatRobotAlarmUrl") ?? "https://qyapi.weixin.qq.com/cgi-bin/webhook/send?key=YOUR_WEBHOOK_KEY";
                WechatRobotHelper.SendMarkdownMessage(url, "全局异常", LogLevel.Error.ToString(),content,
                    ConfigurationHelper.GetEnvOrConfig("PushWechatKey"));
                SetLastAlarmDateTime();
            }
        }
        catch (Exception e)
        {
            LogManager.Log.GetLogger("PushGlobalWechat").Error("推送微信异常", e);
        }
    }
    
    
    public static void PushRobotWechat(string title,LogLevel level,string content)
    {
        try
        {
            var url = ConfigurationHelper.GetEnvOrConfig("WechatRobotAlarmUrl") ?? "https://qyapi.weixin.qq.com/cgi-bin/webhook/send?key=YOUR_WEBHOOK_KEY";
            // No throttling here. When PushWechatKey is unset, a fixed fallback key string is
            // passed instead.
            WechatRobotHelper.SendMarkdownMessage(url,title, level.ToString(),content,
                ConfigurationHelper.GetEnvOrConfig("PushWechatKey")??"VelvoLorServer.Api");

        }
        catch (Exception e)
        {
            LogManager.Log.GetLogger("PushGlobalWechat").Error("推送微信异常", e);
        }
       
    }
    #endregion

}
