/*
 * Posts a message as JSON to a fixed monitoring endpoint and returns the raw response body. The
 * payload holds the content, a key, an empty mention list and a fixed c value, and UTF-8 is used
 * both ways.
 */
using System.Collections.Generic;
using BrabeRio.CSRedis.Interface;
using Newtonsoft.Json;
using BrabeRio.Core;
using BrabeRio.Extend;
using BrabeRio.ConfigBase;

namespace BrabeRio.ApiAuthorization.Unity;

public static class Tool
{
   public static string WechatContentPost(string key,string content)
   {
      string url = "http://monitor.example/api/message/wechaty/type/slient";
      var data = new
      {
         content = content,
         key = key,
         at = new List<object>(),
         c = "telvodex"
      };

      return WebHelper.PostWithJson(url,JsonConvert.SerializeObject(data),System.Text.Encoding.UTF8,System.Text.Encoding.UTF8);
   }


   
   
}
