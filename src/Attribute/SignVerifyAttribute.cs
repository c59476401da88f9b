/*
 * An MVC action filter that lets a request reach its action only after it proves it was signed
 * with an app's key, and otherwise throws BizException. ActionExecuting first tries a header
 * scheme: an HMAC-SHA256 over method, path plus query, body hash, timestamp and nonce, with each
 * used nonce kept in the distributed cache so a repeat is refused. If any of the four required
 * headers is absent, it falls back to a parameter scheme. Query, form or top-level JSON fields are
 * gathered, the sign field is dropped, the remaining values are joined in key order, the app key
 * is appended, the text is lowercased and then MD5-hashed. Both schemes share the 300-second
 * timestamp window in IsFresh and the app lookup by numeric id or by package. The needVerify
 * setting can switch all of this off.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BrabeRio.ApiAuthorization.Common.Exception;
using BrabeRio.ApiAuthorization.Entities;
using BrabeRio.ApiAuthorization.Repositories;
using BrabeRio.ConfigBase;
using BrabeRio.Core;
using BrabeRio.Core.DependencyInjection;
using BrabeRio.Extend;
using BrabeRio.Log;
using BrabeRio.Log.Manager;
using BrabeRio.Tools.Helper;
using BrabeRio.Tools.Utility;


using System.Text;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Distributed;

namespace BrabeRio.ApiAuthorization.Attribute
{
    /// <summary>
    /// Its constructor takes services rather than constants, and attribute arguments must be
    /// constants, so the filter has to be built through dependency injection rather than written
    /// with its own arguments.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class SignVerifyAttribute : System.Attribute, IActionFilter, IScoped
    {
        /// <summary>
        /// Static, so all instances share it; every constructor call assigns the same three keys
        /// again.
        /// </summary>
        private static string[] mustKeys;
        private readonly ILog _log;
        /// <summary>
        /// Used only to remember nonces from the header scheme.
        /// </summary>
        private readonly Microsoft.Extensions.Caching.Distributed.IDistributedCache _mem;
        private IHttpContextAccessor _httpContext;
        private AppCacheRepository _appCacheRepository;
        /// <summary>
        /// HttpContext.Items key; when other code stores a value under it, that value replaces the
        /// joined parameter values as the text to sign.
        /// </summary>
        public const string SignContent = "SignContent";
        /// <summary>
        /// 时间戳（秒）与服务器时间允许的最大偏差
        /// </summary>
        private const long MaxTimestampSkewSeconds = 300;

        /// <summary>
        /// 是否需要验证签名
        /// </summary>
        private readonly bool needVerify = true;

        public SignVerifyAttribute(IHttpContextAccessor httpContext,
            Microsoft.Extensions.Caching.Distributed.IDistributedCache mem, 
            AppCacheRepository appCacheRepository)
        {
            // A missing or empty setting leaves verification on; otherwise the setting's boolean
            // conversion decides, so a value such as "false" skips every check.
            needVerify = string.IsNullOrEmpty(ConfigurationHelper.GetEnvOrConfig("needVerify")) || ConfigurationHelper.GetEnvOrConfig("needVerify").ConvertToBoolean();
            mustKeys = new[] {"ts", "package", "sign"};

            _httpContext = httpContext;
            _log = LogManager.Log;
            _mem=mem;
            _appCacheRepository = appCacheRepository;
        }

        /// <summary>
        /// When true, a signature failure attaches request details to the exception even if debug
        /// logging is off.
        /// </summary>
        public bool Debug { get; set; }


        /// <summary>
        /// Returns the MD5 of the UTF-8 bytes as 32 lowercase hex characters, two per byte, so byte
        /// 0x0A becomes "0a".
        /// </summary>
        private static string Sign(string preSign)
        {
            var sBuilder = new StringBuilder(32);
            var MD5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            var hash = MD5.ComputeHash(Encoding.UTF8.GetBytes(preSign));
            for (int i = 0; i < hash.Length; i++)
            {
                sBuilder.Append(hash[i].ToString("x2"));
            }
            return sBuilder.ToString();
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            ActionExecuting(context);
        }
        public virtual void ActionExecuting(ActionExecutingContext context)
        {
            #region 过滤

            if (!needVerify)
            {
                return;
            }

            var request = context.HttpContext.Request;
            if (request == null)
                return;

            // A request with all four signing headers either passes here or throws, so it never
            // reaches the parameter checks below.
            if (TryVerifySimpleHmac(request))
            {
                return;
            }

            // The filter method is synchronous, so the async parameter reader is waited on in
            // place.
            var nv = GetRequestParamsAsync(context.HttpContext).GetAwaiter().GetResult();

            string package = nv["package"];

            if (string.IsNullOrEmpty(package))
            {
                //客户端提供参数不完整
                throw new BizException("(1)Privilege grant failed", new { }, ErrorType.AppAuthorizationFailed);
            }

            long ts;

            // A missing ts becomes an empty string, which fails to parse and gives error (2), just
            // like a timestamp outside the window.
            if (!long.TryParse(nv["ts"] ?? string.Empty, out ts) || !IsFresh(ts))
            {
                //客户端提供参数非法或已过期
                throw new BizException("(2)Privilege grant failed", new { }, ErrorType.AppAuthorizationFailed);
            }

            AppEntity appEntity;

            var appidstr = nv["appid"];

            // A numeric appid takes precedence and there is no fallback to the package when that
            // lookup finds nothing.
            if (!int.TryParse(appidstr ?? string.Empty, out var appid))
            {
                appEntity = _appCacheRepository.GetAppInfoByPackage(package);
            }
            else
            {
                appEntity = _appCacheRepository.GetAppInfoByAppId(appid);
            }
            if (appEntity == null)
            {
                //不存在该应用 
                throw new BizException("(4)Privilege grant failed", new { }, ErrorType.AppAuthorizationFailed);
            }

            // An app with no MD5Key is accepted here once package and ts have passed, without any
            // signature check.
            if (string.IsNullOrEmpty( appEntity.MD5Key))
            {
                return;
            }

            var reqSign = nv["sign"];
            if (string.IsNullOrEmpty(reqSign))
            {
                //没有上报签名
                throw new BizException("(5)Privilege grant failed", new { }, ErrorType.AppAuthorizationFailed);
            }

            // Keys were lowercased when collected, so a query field "TS" counts as "ts" here.
            if (mustKeys.Any(key => !nv.AllKeys.Contains(key)))
            {
                throw new BizException("(6)Privilege grant failed", new { }, ErrorType.CustomizeErrorPrompts);
            }

            // nv is the same collection cached in HttpContext.Items, so sign stays removed for any
            // later reader in this request, and it is left out of the signed text.
            nv.Remove("sign");

   
            var enContent = context.HttpContext.Items[SignContent];

            if (enContent == null)
            {
                // Only values are joined, with no keys or separators, for example a=x, package=p,
                // ts=100 sorted by key gives "xp100".
                enContent = string.Join("", nv.AllKeys.OrderBy(key => key).Select(key => nv[key]));
            }
            // Continuing the example with key "K1", the text becomes "xp100k1" before hashing, so
            // clients must lowercase the same way.
            var preSign = (enContent + appEntity.MD5Key).ToLower();
            var thisSign = Sign(preSign);

            // The comparison is case-sensitive, so the client signature must be lowercase hex like
            // Sign's output.
            if (!reqSign.Equals(thisSign))
                {
                
                _log.Error("签名后", thisSign);
                _log.Error("客户端Sign", reqSign);
               
                _log.Error("enContent", enContent);
                _log.Error("签名Key", string.Join("", nv.AllKeys.OrderBy(key => key).Select(key => key + "+")));
               
                //原始参数
                var srcParams = string.Empty;
                //POST请求的Body
                if (request.Method.Equals("post", StringComparison.OrdinalIgnoreCase))
                {
                    // The body is read only in debug mode and only if seekable, which it is when
                    // the form or JSON reader enabled buffering earlier.
                    if (_log.IsDebugEnabled || Debug)
                        if (request.Body.CanSeek && request.Body.Length > 0)
                        {
                            //请求流的长度大于0才正常获取数据

                            //先实例化一个MemoryStream
                            using (var ms = new MemoryStream())
                            {
                                //让Request.Body指针指向0
                                request.Body.Position = 0;
                                //将Request.Body复制到strem流中
                                request.Body.CopyTo(ms);
                                //重新让stream指针指向0
                                ms.Position = 0;
                                //将Stream写入StreamReader中，并读取它返回字符串（读取stream里的数据）
                                using (StreamReader reader = new StreamReader(ms))
                                {
                                    srcParams = reader.ReadToEnd();
                                }
                            }
                            
                        }
                        else
                        {
                            //未缓冲的请求流，或在Swagger等其他地方调用接口时
                            srcParams = string.Empty;
                        }
                    
                }

                // Stays null outside debug mode, so normal failures return no request details.
                Object? debugInfo=null;
                if (_log.IsDebugEnabled || Debug)
                {
                    debugInfo = new
                    {
                        url = GetCompleteUrl(),
                        method = _httpContext.HttpContext.Request.Method,
                        srcParams = srcParams,
                        paramsDic = nv.AllKeys.ToDictionary(key => key, key => nv[key]),
                        finalParams = enContent
                    };

                }

                // LogManager.Log is the same source _log was assigned from in the constructor.
                if (LogManager.Log.IsDebugEnabled)
                {
                    var msgBuilder = new StringBuilder();
                    msgBuilder.AppendLine("");
                    msgBuilder.AppendLine("[验证签名失败]");
                    msgBuilder.AppendLine($"请求地址：{GetCompleteUrl()}");
                    msgBuilder.AppendLine($"请求方式：{_httpContext.HttpContext?.Request.Method}");
                    msgBuilder.AppendLine($"远端地址：{Tool.GetIP(_httpContext.HttpContext)}");
                    msgBuilder.AppendLine($"原始内容：{srcParams}");
                    msgBuilder.AppendLine($"待签内容：{enContent}");
                    msgBuilder.AppendLine($"上报签名：{reqSign}");
                    msgBuilder.AppendLine($"验证签名：{thisSign}");                    
                    _log.Debug(msgBuilder.ToString());
                }

                //验签失败
                throw new BizException("(7)Privilege grant failed", new { }, ErrorType.AppAuthorizationFailed, debugInfo);
            }

            #endregion
        }

        /// <summary>
        /// Returns false when any of X-AppId, X-Ts, X-Nonce or X-Sign is missing, throws on every
        /// later failure, and returns true only after the signature matches and the nonce is
        /// recorded; X-Package is optional.
        /// </summary>
        private bool TryVerifySimpleHmac(HttpRequest request)
        {
            if (!request.Headers.ContainsKey("X-AppId") ||
                !request.Headers.ContainsKey("X-Ts") ||
                !request.Headers.ContainsKey("X-Nonce") ||
                !request.Headers.ContainsKey("X-Sign"))
            {
                return false;
            }

            var appId = request.Headers["X-AppId"].ToString();
            var package = request.Headers["X-Package"].ToString();
            var ts = request.Headers["X-Ts"].ToString();
            var nonce = request.Headers["X-Nonce"].ToString();
            var reqSign = request.Headers["X-Sign"].ToString();

            if (string.IsNullOrWhiteSpace(reqSign))
            {
                throw new BizException("Sign missing", new { }, ErrorType.AppAuthorizationFailed);
            }

            if (string.IsNullOrWhiteSpace(ts) || !long.TryParse(ts, out var tsValue) || !IsFresh(tsValue))
            {
                throw new BizException("Timestamp invalid", new { }, ErrorType.AppAuthorizationFailed);
            }

            AppEntity? appEntity = null;
            // A numeric X-AppId is tried first; the package is used when the id is not numeric or
            // finds no app.
            if (int.TryParse(appId, out var appid))
            {
                appEntity = _appCacheRepository.GetAppInfoByAppId(appid);
            }
            if (appEntity == null && !string.IsNullOrWhiteSpace(package))
            {
                appEntity = _appCacheRepository.GetAppInfoByPackage(package);
            }
            if (appEntity == null)
            {
                throw new BizException("App not found", new { }, ErrorType.AppAuthorizationFailed);
            }

            if (string.IsNullOrWhiteSpace(appEntity.MD5Key))
            {
                throw new BizException("App secret missing", new { }, ErrorType.AppAuthorizationFailed);
            }

            // QueryString carries its leading "?" when not empty, so the canonical path looks like
            // "/api/x?a=1".
            var canonicalPath = request.Path + request.QueryString;
            var bodyHash = ComputeBodySha256Hex(request);
            // The five parts are joined with "\n", e.g. "POST\n/api/x?a=1\n<body
            // hex>\n<ts>\n<nonce>", and the client must build exactly this text.
            var canonicalRequest = string.Join("\n", new[]
            {
                request.Method.ToUpperInvariant(),
                canonicalPath,
                bodyHash,
                ts,
                nonce
            });

            var thisSign = ComputeHmacSha256(canonicalRequest, appEntity.MD5Key);
            // Hex case is ignored here, unlike the parameter scheme.
            if (!reqSign.Equals(thisSign, StringComparison.OrdinalIgnoreCase))
            {
                throw new BizException("Sign mismatch", new { }, ErrorType.AppAuthorizationFailed);
            }

            // 记录已使用的 nonce，时间窗口内重放的请求被拒绝
            var nonceKey = $"SignNonce_{appEntity.AppId}_{nonce}";
            // The nonce is checked only after the signature matches, so requests with a bad
            // signature never add cache entries.
            if (_mem.GetString(nonceKey) != null)
            {
                throw new BizException("Nonce replayed", new { }, ErrorType.AppAuthorizationFailed);
            }
            // 600 seconds covers a timestamp's whole life: a ts up to 300 seconds ahead stays
            // fresh until 600 seconds from now, and after that IsFresh rejects a replay anyway.
            _mem.SetString(nonceKey, ts, new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(2 * MaxTimestampSkewSeconds)
            });

            return true;
        }

        /// <summary>
        /// Accepts timestamps on either side of server time, e.g. with server time 1000, ts 700
        /// gives 300 and passes, while 699 gives 301 and fails.
        /// </summary>
        private static bool IsFresh(long ts)
        {
            return Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) <= MaxTimestampSkewSeconds;
        }

        /// <summary>
        /// An explicit zero length gives an empty string rather than the hash of no bytes; a null
        /// length, as with chunked bodies, is read.
        /// </summary>
        private static string ComputeBodySha256Hex(HttpRequest request)
        {
            if (request.ContentLength == 0)
            {
                return string.Empty;
            }

            // Buffering and rewinding to 0 let model binding read the whole body again after
            // hashing.
            request.EnableBuffering();
            request.Body.Position = 0;
            using (var ms = new MemoryStream())
            {
                request.Body.CopyToAsync(ms).GetAwaiter().GetResult();
                var bytes = ms.ToArray();
                request.Body.Position = 0;
                // 分块传输的请求没有 ContentLength，读到空内容时与无 Body 相同
                if (bytes.Length == 0)
                {
                    return string.Empty;
                }

                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var hash = sha.ComputeHash(bytes);
                    var sb = new StringBuilder(hash.Length * 2);
                    foreach (var b in hash)
                    {
                        sb.Append(b.ToString("x2"));
                    }
                    return sb.ToString();
                }
            }
        }

        /// <summary>
        /// The key is the app secret's UTF-8 bytes and the result is lowercase hex of 64
        /// characters.
        /// </summary>
        private static string ComputeHmacSha256(string content, string secret)
        {
            var keyBytes = Encoding.UTF8.GetBytes(secret);
            var dataBytes = Encoding.UTF8.GetBytes(content);
            using (var hmac = new System.Security.Cryptography.HMACSHA256(keyBytes))
            {
                var hash = hmac.ComputeHash(dataBytes);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Builds one collection per request and caches it in HttpContext.Items, so later calls
        /// return the same object. Query fields are added first, so a form or JSON field with the
        /// same lowercased key overwrites them.
        /// </summary>
        private static async Task<NameValueCollection> GetRequestParamsAsync(HttpContext context)
        {
            if (context == null)
                return new NameValueCollection();

            if (context.Items.TryGetValue("current_RequestParams", out var cached) &&
                cached is NameValueCollection cachedNvc)
            {
                return cachedNvc;
            }

            var result = new NameValueCollection();
            var request = context.Request;
            if (request == null)
                return result;

            foreach (var kv in request.Query)
            {
                // A repeated query key arrives as one comma-joined string from
                // StringValues.ToString.
                Add(kv.Key, kv.Value.ToString());
            }

            if (request.HasFormContentType)
            {
                // Buffering lets the body be read here and rewound for the action's own model
                // binding.
                request.EnableBuffering();
                if (request.Body.CanSeek)
                {
                    request.Body.Position = 0;
                }

                var form = await request.ReadFormAsync();
                foreach (var key in form.Keys)
                {
                    Add(key, form[key].ToString());
                }

                if (request.Body.CanSeek)
                {
                    request.Body.Position = 0;
                }
            }
            else if (IsJson(request.ContentType))
            {
                request.EnableBuffering();
                if (request.Body.CanSeek)
                {
                    request.Body.Position = 0;
                }

                // leaveOpen is true so disposing the reader does not close the request body.
                using (var reader = new StreamReader(request.Body, Encoding.UTF8, false, -1, true))
                {
                    var json = await reader.ReadToEndAsync();
                    if (request.Body.CanSeek)
                    {
                        request.Body.Position = 0;
                    }

                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        try
                        {
                            using (var doc = System.Text.Json.JsonDocument.Parse(json))
                            {
                                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                                {
                                    foreach (var prop in doc.RootElement.EnumerateObject())
                                    {
                                        // String values come without quotes; nested objects or
                                        // arrays come as their raw JSON text.
                                        Add(prop.Name, prop.Value.ToString());
                                    }
                                }
                            }
                        }
                        catch (System.Text.Json.JsonException)
                        {
                            
                        }
                    }
                }
            }

            context.Items["current_RequestParams"] = result;
            return result;

            void Add(string key, string value)
            {
                if (string.IsNullOrWhiteSpace(key))
                    return;

                // Assigning through the indexer replaces any earlier value under the same key
                // rather than appending.
                result[key.ToLowerInvariant()] = value ?? string.Empty;
            }
        }

        /// <summary>
        /// A case-sensitive substring check, so "application/json; charset=utf-8" matches but
        /// "Application/JSON" does not.
        /// </summary>
        private static bool IsJson(string contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType))
                return false;

            return contentType.Contains("application/json") ||
                   contentType.Contains("text/json");
        }


        /// <summary>
        /// Reads a different Items key than GetRequestParamsAsync and builds from
        /// HttpParaHelper.GetDic, lowercasing keys; Add appends, so keys equal after lowercasing
        /// end up sharing one entry.
        /// </summary>
        protected NameValueCollection RequestParams
        {
            get
            {
                var context = _httpContext.HttpContext;
                if (context == null)
                {
                    return null;
                }

                const string nvcKey = "current_RequestParams_2019";
                var nvc = context.Items[nvcKey] as NameValueCollection;

                if (nvc != null)
                {
                    return nvc;
                }


                if (context.Request == null)
                {
                    return null;
                }


                nvc = new NameValueCollection();
                var dic = HttpParaHelper.GetDic(context);


                foreach (var item in dic.Keys)
                {
                    nvc.Add(item.ToLower(), dic[item]);
                }

                return nvc;



            }
        }





        /// <summary>
        /// Nothing runs after the action.
        /// </summary>
        public void OnActionExecuted(ActionExecutedContext context)
        {

        }

        /// <summary>
        /// Rebuilt from the accessor's current request on each call; used only to describe
        /// failures.
        /// </summary>
        private string GetCompleteUrl()
        {
            var sb = new StringBuilder();

            sb.Append(this._httpContext.HttpContext.Request.Scheme).Append("://").Append(this._httpContext.HttpContext.Request.Host)
                .Append(this._httpContext.HttpContext.Request.PathBase).Append(this._httpContext.HttpContext.Request.Path)
                .Append(this._httpContext.HttpContext.Request.QueryString);

            return sb.ToString();
        }
    }
}
