/*
 * Static helpers for synchronous HTTP through HttpWebRequest. They fetch a URL as bytes, a string
 * or a status, POST form-encoded or JSON bodies, and PUT JSON. All except GetRequest build their
 * request through Create, which applies a proxy read from the "global_http_proxy" setting on every
 * call. The GET helpers catch WebException, close any error response and log details before
 * rethrowing. POST and PUT leave every exception to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using log4net;
using BrabeRio.ConfigBase;

namespace BrabeRio.ApiAuthorization.Unity
{
    /// <summary>
    /// Web访问 帮助类
    /// </summary>
   public class WebHelper
    {
	    /// <summary>
	    /// One log4net logger is shared by all methods.
	    /// </summary>
	    private static readonly ILog log = LogManager.GetLogger(typeof(WebHelper));

        /// <summary>
        /// 创建新的HttpWebRequest
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static HttpWebRequest Create(string url)
        {
            // WebRequest.Create returns an HttpWebRequest only for http and https URLs; other
            // schemes make this cast throw InvalidCastException.
            var req = (HttpWebRequest) WebRequest.Create(url);
            // The Proxy getter runs on each call, so the setting is read again for every request.
            // Null means the request uses no proxy at all.
            req.Proxy = Proxy;
            return req;
        }

        /// <summary>
        /// 获取代理
        /// </summary>
        public static IWebProxy Proxy
        {
            // Any error while reading the setting or building the proxy, such as a malformed
            // address, is logged and treated as no proxy.
            get
            {
                try
                {
                    var proxy = ConfigurationHelper.GetEnvOrConfig("global_http_proxy");
                    if (!string.IsNullOrEmpty(proxy))
                    {
                        // The second argument, true, sends local addresses directly, bypassing the
                        // proxy.
                        return new WebProxy(proxy, true);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("获取高匿代理出错", ex);
                }
                return null;
            }
        }

        /// <summary>
        /// Get 方式获取web 副本
        /// </summary>
        /// <param name="url"></param>
        /// <param name="status"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static byte[] GetData(string url, out HttpStatusCode status, int timeout=30000)
        {
            // The whole body is buffered in memory. HTTP error statuses such as 404 or 500 arrive
            // as WebException, handled below.
            try
            {
                var req = Create(url);
                // ReadWriteTimeout limits only the stream reads; the wait in GetResponse keeps
                // HttpWebRequest's default Timeout of 100 seconds.
                req.ReadWriteTimeout = timeout;
                req.Method = "GET";
                // This changes the ServicePoint shared by all requests to the same host, not just
                // this request.
                req.ServicePoint.Expect100Continue = false;
                req.UserAgent = "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; WOW64; Trident/6.0)";
                req.ContentType = "application/x-www-form-urlencoded";
                using (var res = (HttpWebResponse) req.GetResponse())
                {
                    status = res.StatusCode;

                    var stream = res.GetResponseStream();
                    using (var memory = new MemoryStream())
                    {
                        var data = new byte[1024];
                        int curlen;
                        // Read returns 0 at the end of the body, so a 2500-byte body may arrive as
                        // 1024, 1024, 452, then 0; writing the final zero-length chunk is a no-op.
                        do
                        {
                            curlen = stream.Read(data, 0, data.Length);
                            memory.Write(data, 0, curlen);
                        } while (curlen > 0);

                        // After rewinding, the buffer is resized to exactly memory.Length, so the
                        // result holds only the body bytes.
                        memory.Position = 0;
                        data = new byte[memory.Length];
                        memory.Read(data, 0, data.Length);
                        return data;
                    }
                }
            }
            catch (WebException ex)
            {
                // With no response at all, such as a DNS failure or a timeout, the original
                // exception is rethrown untouched.
                if (ex.Response == null)
                {
                    throw;
                }
                // For an HTTP error, the URL, the WebException status and the response body are
                // logged, then the exception is rethrown.
                using (var res = (HttpWebResponse)ex.Response)
                {
                    status = res.StatusCode;
                    var resStream = res.GetResponseStream();
                    if (resStream == null)
                    {
                        throw ex;
                    }
                    using (var sr = new StreamReader(resStream, Encoding.UTF8))
                    {
                        try
                        {
                            var strReturn = sr.ReadToEnd();
                            log.ErrorFormat("请求地址发生web异常:{0} [{1}]{2}", url, ex.Status, strReturn);
                        }
                        catch (Exception o)
                        {
                            log.Error(o.Message);
                        }                        
                    }
                    res.Close();
                }
                throw ex;

            }
            catch (Exception ex)
            {
                // Any other failure is logged with the URL and rethrown.
                log.Error("Web请求返回异常："+url, ex);
                throw;
            }
        }

        public static string GetString(string url, string encoding="utf-8")
        {
            // Encoding.GetEncoding throws ArgumentException for an unknown name before any request
            // is made.
            return GetString(url, Encoding.GetEncoding(encoding),30000);
        }

        public static string GetString(string url, Encoding encoding, int timeout = 30000)
        {
            // The status is ignored; decoding uses the caller's encoding, whatever charset the
            // server sends.
            var bytes = GetData(url, out _, timeout);
            return encoding.GetString(bytes);
        }

        /// <summary>
        /// Only successful statuses are returned; error statuses surface as WebException thrown
        /// from GetData.
        /// </summary>
        public static HttpStatusCode GetStatus(string url)
        {
            GetData(url, out var status);
            return status;
        }

        /// <summary>
        /// Post数据到ＡＰＩ地址
        /// </summary>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static string Post(string url, Dictionary<string,string> data, Encoding encoding)
        {
              // A timeout of -1 keeps the default request timeout, and the request encoding is
              // reused to decode the response.
              return Post(url,data,encoding,encoding,-1,null);
        }

        /// <summary>
        ///Post数据到ＡＰＩ地址
        /// </summary>
        /// <param name="url"></param>
        /// <param name="postData"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static string Post(string url,string postData, Encoding encoding)
        {
             return Post(url, postData, encoding, encoding, -1, null);
        }

        public static string Post(string url, Dictionary<string, string> dicPosData, Encoding requestEncoding,
            Encoding responesEncoding, int timeOut, CookieContainer cookie)
        {
            // The items are joined as "k=v&" pairs and the trailing '&' is trimmed. For {a:"1 2",
            // b:"x"} this gives "a=1+2&b=x", since UrlEncode turns spaces into '+'. An empty
            // dictionary gives "", so no body is sent.
            var postData = dicPosData.Aggregate(string.Empty,
                (current, item) => current + string.Format("{0}={1}&", HttpUtility.UrlEncode(item.Key, requestEncoding), HttpUtility.UrlEncode(item.Value, requestEncoding)));

            postData = postData.TrimEnd('&');
            return Post(url, postData, requestEncoding, responesEncoding, timeOut, cookie);
        }

        /// <summary>
        /// Timeout applies only when positive. A cookie container both sends cookies and stores
        /// those the response sets.
        /// </summary>
        public static string Post(string url, string postContent, Encoding requestEncoding, Encoding responesEncoding, int timeOut, CookieContainer cookie)
        {
            string result;
            var httpWebRequest = Create(url);
            if (timeOut > 0)
            {
                httpWebRequest.Timeout = timeOut;
            }
            httpWebRequest.Method = "post";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            if (cookie != null)
            {
                httpWebRequest.CookieContainer = cookie;
            }
            if (!string.IsNullOrEmpty(postContent))
            {
                var byteRequestContent = requestEncoding.GetBytes(postContent);
                // ContentLength must be set before the request stream is opened and must equal the
                // bytes written.
                httpWebRequest.ContentLength = byteRequestContent.Length;
                using (var requestStream = httpWebRequest.GetRequestStream())
                {
                    requestStream.Write(byteRequestContent, 0, byteRequestContent.Length);
                }
            }
            // Error statuses throw WebException from GetResponse, uncaught here. Disposing the
            // response releases the connection.
            using (var httpWebReponse = (HttpWebResponse)httpWebRequest.GetResponse())
            {
                using (var responseReader = new StreamReader(httpWebReponse.GetResponseStream(), responesEncoding))
                {
                    result = responseReader.ReadToEnd();
                }
            }
            return result;
        }

        /// <summary>
        /// This follows the same steps as Post but declares a JSON body; the default timeOut of 0
        /// keeps the request's default timeout.
        /// </summary>
        public static string PostWithJson(string url, string json, Encoding requestEncoding, Encoding responesEncoding, int timeOut=0, CookieContainer cookie=null)
        {
            string result;
            var httpWebRequest = Create(url);
            if (timeOut > 0)
            {
                httpWebRequest.Timeout = timeOut;
            }
            httpWebRequest.Method = "post";
            httpWebRequest.ContentType = "application/json";
            if (cookie != null)
            {
                httpWebRequest.CookieContainer = cookie;
            }
            if (!string.IsNullOrEmpty(json))
            {
                var byteRequestContent = requestEncoding.GetBytes(json);
                httpWebRequest.ContentLength = byteRequestContent.Length;
                using (var requestStream = httpWebRequest.GetRequestStream())
                {
                    requestStream.Write(byteRequestContent, 0, byteRequestContent.Length);
                }
            }
            using (var httpWebReponse = (HttpWebResponse)httpWebRequest.GetResponse())
            {
                using (var responseReader = new StreamReader(httpWebReponse.GetResponseStream(), responesEncoding))
                {
                    result = responseReader.ReadToEnd();
                }
            }
            return result;
        }

        /// <summary>
        /// This matches PostWithJson except that it uses the PUT method.
        /// </summary>
        public static string PutWithJson(string url, string json, Encoding requestEncoding, Encoding responesEncoding, int timeOut = 0, CookieContainer cookie = null)
        {
            string result;
            var httpWebRequest = Create(url);
            if (timeOut > 0)
            {
                httpWebRequest.Timeout = timeOut;
            }
            httpWebRequest.Method = "put";
            httpWebRequest.ContentType = "application/json";
            if (cookie != null)
            {
                httpWebRequest.CookieContainer = cookie;
            }
            if (!string.IsNullOrEmpty(json))
            {
                var byteRequestContent = requestEncoding.GetBytes(json);
                httpWebRequest.ContentLength = byteRequestContent.Length;
                using (var requestStream = httpWebRequest.GetRequestStream())
                {
                    requestStream.Write(byteRequestContent, 0, byteRequestContent.Length);
                }
            }
            using (var httpWebReponse = (HttpWebResponse)httpWebRequest.GetResponse())
            {
                using (var responseReader = new StreamReader(httpWebReponse.GetResponseStream(), responesEncoding))
                {
                    result = responseReader.ReadToEnd();
                }
            }
            return result;
        }

        /// <summary>
        /// Get 请求 返回数据
        /// </summary>
        /// <param name="url"></param>
        public static string GetRequest(string url)
        {
            // This does not use Create, so no "global_http_proxy" proxy is applied. It waits up to
            // 50 seconds for the response and always decodes the body as UTF-8.
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.ServicePoint.Expect100Continue = false;
                req.Timeout = 50000;
                req.UserAgent = "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; WOW64; Trident/6.0)";
                req.ContentType = "application/json";
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                {
                    var stream = res.GetResponseStream();

                    using (var memory = new MemoryStream())
                    {
                        var data = new byte[1024];
                        int curlen;
                        do
                        {
                            curlen = stream.Read(data, 0, data.Length);
                            memory.Write(data, 0, curlen);
                        } while (curlen > 0);

                        memory.Position = 0;
                        data = new byte[memory.Length];
                        memory.Read(data, 0, data.Length);
                        return Encoding.UTF8.GetString(data);
                    }
                }
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                {
                    throw;
                }
                // The error response is closed before the WebException is rethrown; only failures
                // while reading its body are logged.
                using (HttpWebResponse res = (HttpWebResponse)ex.Response)
                {
                    var stream = res.GetResponseStream();
                    if (stream == null)
                        throw ex;
                    using (var sr = new StreamReader(stream, Encoding.UTF8))
                    {
                        try
                        {
                            var strReturn = sr.ReadToEnd();
                        }
                        catch (Exception o)
                        {
                            log.Error("Get异常：", o);
                        }
                    }
                    res.Close();
                }
                throw ex;

            }
            catch (Exception ex)
            {
                // Non-web failures are logged with the URL and rethrown.
                log.Error("Web请求返回异常：" + url, ex);
                throw;
            }
        }

    }
}
