/*
 * Renames JSON property names between real and skin field names using the per-skin field map from
 * ISkinMappingProvider. ToSkinJson applies the map forward, and ToRealJson builds its inverse and
 * applies that. Both hand a rename function to RenameKeys, which rebuilds the token tree, and both
 * return the result serialised without indentation.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace BrabeRio.ApiAuthorization.Common
{
    /// <summary>
    /// JSON字段映射工具类
    /// 提供 RequestBody 和 Response Body 的字段名真假转换
    /// </summary>
    public static class JsonFieldMapper
    {
        /// <summary>
        /// 将请求Body中的字段名从真实名转换为混淆名（RequestBody方向）
        /// </summary>
        /// <param name="skin">皮肤类型</param>
        /// <param name="json">原始JSON字符串</param>
        /// <param name="provider">字段映射提供者（由 ISkinMappingProvider 注入）</param>
        public static string ToSkinJson(string skin, string json, ISkinMappingProvider provider)
        {
            // JToken.Parse throws on malformed or empty input, and the exception reaches the
            // caller.
            var token = JToken.Parse(json);
            System.Collections.Generic.IReadOnlyDictionary<string, string> map = provider.GetFieldMap(skin);
            // Names missing from the map keep their real names, e.g. with map {userId→k3m9q0abc},
            // {"userId":1,"page":2} becomes {"k3m9q0abc":1,"page":2}.
            return RenameKeys(token, k =>
                map.TryGetValue(k, out string nk) ? nk : k).ToString(Formatting.None);
        }

        /// <summary>
        /// 将Response Body中的字段名从混淆名还原为真实名（ResponseBody方向）
        /// </summary>
        public static string ToRealJson(string skin, string json, ISkinMappingProvider provider)
        {
            var token = JToken.Parse(json);
            System.Collections.Generic.IReadOnlyDictionary<string, string> map = provider.GetFieldMap(skin);
            // 反向映射：以混淆名为key，真名为value
            var rev = new System.Collections.Generic.Dictionary<string, string>();
            foreach (System.Collections.Generic.KeyValuePair<string, string> kv in map)
            {
                // If two real names share one skin name, the entry enumerated later wins the
                // reverse lookup.
                rev[kv.Value] = kv.Key;
            }
            return RenameKeys(token, k =>
                rev.TryGetValue(k, out string rk) ? rk : k).ToString(Formatting.None);
        }

        /// <summary>
        /// 递归遍历 JToken 树，按 rename 函数重命名所有字段名
        /// </summary>
        public static JToken RenameKeys(JToken token, System.Func<string, string> rename)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var obj = (JObject)token;
                    var newObj = new JObject();
                    foreach (JProperty p in obj.Properties())
                    {
                        string nk = rename(p.Name);
                        // Assignment through the indexer means two keys that rename to the same
                        // name collapse into one property, and the later value wins.
                        newObj[nk] = RenameKeys(p.Value, rename);
                    }
                    return newObj;
                case JTokenType.Array:
                    var arr = (JArray)token;
                    var newArr = new JArray();
                    foreach (JToken it in arr)
                    {
                        newArr.Add(RenameKeys(it, rename));
                    }
                    return newArr;
                default:
                    // Leaf values are cloned so the returned tree shares no tokens with the input.
                    // Only property names change; string values that match a mapped name are left
                    // as they are.
                    return token.DeepClone();
            }
        }
    }
}
