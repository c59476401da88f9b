/*
 * Keeps Redis state for single-device login: one key per member number holds the device identifier
 * that owns the session. The key expires after seven days, and each refresh restarts that period.
 * CheckSingleDeviceLogin accepts a device that matches the stored one, or claims the slot for it
 * when no key exists.
 */
using System;
using TelvodexFramework.Redis.Provider;
using BrabeRio.Core;
using BrabeRio.CSRedis.Interface;

namespace BrabeRio.ApiAuthorization.Unity;

public class RedisKeyManager
{
   public static string CurrentUserMemberNumber = "CurrentUser_MemberNumber"; //单设备登录

   #region 单端登录
   /// <summary>
   /// 刷新会员号到Redis中
   /// </summary>
   /// <param name="memberNumber"></param>
   /// <param name="imei2"></param>
   public static void RefreshRedisMemberNumber(string memberNumber, string imei2)
   {
      // Without a device identifier nothing is stored, so the next check still finds no key.
      if(string.IsNullOrEmpty(imei2))
      {
          return;
      }
      // 滑动过期时间，如果用户持续访问，过期时间会一直刷新
      ServiceLocator.App.GetService<IRedisProviderFactory>().CreateStringProvider().StringSet(
         CurrentUserMemberNumber + memberNumber,
         imei2,
         TimeSpan.FromDays(7),
         When.Always);
   }


   /// <summary>
   /// Extends an existing session by seven days without changing its device. A missing key stays
   /// missing.
   /// </summary>
   public static void ExpireRedisMemberNumber(string memberNumber)
   {
      var client = ServiceLocator.App.GetService<IRedisProviderFactory>().CreateKeyProvider();
      if (client.KeyExists(CurrentUserMemberNumber + memberNumber))
      {
         client.KeyExpire(CurrentUserMemberNumber + memberNumber,
            TimeSpan.FromDays(7));
      }
   }

   /// <summary>
   /// 单设备登录
   /// </summary>
   /// <param name="memberNumber"></param>
   /// <param name="imei2"></param>
   /// <returns></returns>
   public static bool CheckSingleDeviceLogin(string memberNumber, string imei2)
   {
      // 判断Redis中是否存在会员号，不存在就不验证
      var client = ServiceLocator.App.GetService<IRedisProviderFactory>();
      // When the key is present, the stored identifier must equal imei2 exactly.
      if (client.CreateKeyProvider().KeyExists(CurrentUserMemberNumber + memberNumber))
      {
         // 判断Redis Value中存储的设备号是否与当前设备一致
         if (client.CreateStringProvider().StringGet(CurrentUserMemberNumber + memberNumber).Equals(imei2))
         {
            //若一致，验证通过
            return true;
         }
         
         // Any other device is refused until the key expires or is overwritten.
         return false;
         
      }
      else
      {
         // When there is no key, the calling device becomes the owner for the next seven days.
         RefreshRedisMemberNumber(memberNumber, imei2);
         return true;
      }
   }

   #endregion
   
   
   
   
   /// <summary>
   /// Builds the per-user daily activity key by plain concatenation.
   /// </summary>
   public static string UserDailyActive(string userId) => "UserDailyActive_" + userId;
}
