/*
 * Decrypts an encrypted request body before the rest of the pipeline runs, picking the scheme from
 * the EncryptionVersion header and the endpoint's attributes. InvokeAsync skips endpoints marked
 * with EncryptionIgnoreAttribute. It also skips requests whose EncryptionIgnore header is "1",
 * unless the endpoint has EncryptionForceAttribute. Version "2.0.0" goes through DecryptV2Async,
 * which looks up a per-app key. Version "1.0.0" and forced endpoints use AESDecrypt with a fixed
 * key and IV. Decryption failures surface as WebEncryptionException, and the next delegate then
 * sees the replaced body.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using System.Text;
using BrabeRio.ApiAuthorization.Attribute;
using BrabeRio.ApiAuthorization.Common.Exception;
using BrabeRio.ApiAuthorization.Entities;
using BrabeRio.ApiAuthorization.Repositories;
using BrabeRio.Log.Manager;
using BrabeRio.Tools.Helper;
using System.Security.Cryptography;
using System.Net.Http.Headers;

namespace BrabeRio.ApiAuthorization.MiddleWare
{
    /// <summary>
    /// APP方式验证
    /// </summary>
    internal class EncryptionMiddleware
    {
        readonly RequestDelegate next;

        // v2 包装后请求明确版本
        private const string EncryptionVersionKey = "EncryptionVersion";
        // v2 包装层忽略本次中间件解包（防止二次解密）
        private const string InsideEncryptionIgnore = "EncryptionIgnore";
        public EncryptionMiddleware(RequestDelegate next)
        {
            this.next = next;
        }
        /// <summary>
        /// ASP.NET Core resolves AppCacheRepository from the request's services on each call, not
        /// once at construction.
        /// </summary>
        public async Task InvokeAsync(HttpContext context, AppCacheRepository appCacheRepository)
        {
            var headers = context.Request.Headers;

            var apiEncryptionIgnoreAttribute = context.GetEndpoint()?.Metadata?.GetMetadata<EncryptionIgnoreAttribute>();

            var apiEncryptionForceAttribute = context.GetEndpoint()?.Metadata?.GetMetadata<EncryptionForceAttribute>();


            // With header "1" and no force attribute, the request is ignored. With header "1" on a
            // forced endpoint it is still decrypted, so the header cannot bypass forced endpoints.
            bool isEncryptionIgnored = headers[InsideEncryptionIgnore] == "1" && apiEncryptionForceAttribute == null;


            if (apiEncryptionIgnoreAttribute == null && isEncryptionIgnored == false)
            {
                try
                {
                    var version = context.Request.Headers[EncryptionVersionKey];
                    // @EncryptionForce 强制验证模式（仅接受 1.0.0 / 2.0.0）
                    if (apiEncryptionForceAttribute != null && version != "1.0.0" && version != "2.0.0")
                    {
                        throw new WebEncryptionException("验证失败");
                    }

                    if (version == "2.0.0")
                    {
                        await DecryptV2Async(context, appCacheRepository);
                    }
                    else if (version == "1.0.0" || apiEncryptionForceAttribute != null)
                    {
                        var request = context.Request;
                        request.EnableBuffering();
                        // Rewinds to the first byte, because an earlier component may already have
                        // read the buffered body.
                        request.Body.Seek(0, SeekOrigin.Begin);
                        var reader = new StreamReader(request.Body);
                        string body = await reader.ReadToEndAsync();
                        // An empty body is passed on unchanged, with no decryption attempt.
                        if (!string.IsNullOrEmpty(body))
                        {
                            body = await AESDecrypt(body, "YOUR_AES_SECRET_KEY", "YOUR_AES_IV");
                            // AESDecrypt returns null on any failure inside its decryption block;
                            // that null is turned into a rejection here.
                            if (string.IsNullOrEmpty(body))
                            {
                                throw new WebEncryptionException("验证失败");
                            }
                            byte[] data = Encoding.UTF8.GetBytes(body);
                            MemoryStream requestBodyStream = new MemoryStream();
                            requestBodyStream.Seek(0, SeekOrigin.Begin);
                            await requestBodyStream.WriteAsync(data);
                            request.Body = requestBodyStream;
                            // Writing leaves the position at the end, so without this rewind
                            // downstream readers would see an empty body.
                            request.Body.Seek(0, SeekOrigin.Begin);
                        }
                    }
                }
                catch (WebEncryptionException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    LogManager.Log.Error("EncryptionMiddleware错误", e);
                    // v2 解密任何意外异常都收口为 WebEncryptionException，统一返回"验证失败"
                    if (headerIsV2(context))
                    {
                        throw new WebEncryptionException("验证失败");
                    }
                }

            }
            await next(context);
        }

        // head-only 判定（不读 Body）
        private static bool headerIsV2(HttpContext context) =>
            context.Request.Headers[EncryptionVersionKey] == "2.0.0";

        // v2 解密步骤：read → parse envelope → appId → 缓存查 → Decrypt → Body 替换
        private static async Task DecryptV2Async(HttpContext context, AppCacheRepository appCacheRepository)
        {
            var request = context.Request;
            request.EnableBuffering();
            request.Body.Position = 0;
            // leaveOpen keeps the request body open after the reader is disposed, so the body can
            // still be replaced afterwards.
            using var reader = new StreamReader(request.Body, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
            string ctBase64 = await reader.ReadToEndAsync(context.RequestAborted);
            // Exceptions from envelope parsing that are not WebEncryptionException reach
            // InvokeAsync's catch, which converts them for v2 requests.
            var (appId, inner) = EncryptionAesHelper.ParseV2Envelope(ctBase64);
            var app = appCacheRepository.GetAppInfoByAppId(appId);
            // An unknown app id or a blank stored key is rejected before any decryption.
            if (app == null || string.IsNullOrWhiteSpace(app.EncryptionKey))
            {
                throw new WebEncryptionException("验证失败");
            }
            string plainText;
            try
            {
                plainText = await EncryptionAesHelper.AESDecryptV2(inner, app.EncryptionKey);
            }
            // 解密失败（格式或密码学异常）统一返回"验证失败"
            catch (FormatException)
            {
                throw new WebEncryptionException("验证失败");
            }
            catch (CryptographicException)
            {
                throw new WebEncryptionException("验证失败");
            }
            byte[] dataBytes = Encoding.UTF8.GetBytes(plainText);
            request.Body = new MemoryStream(dataBytes, false);
            request.Body.Position = 0;
            // ContentLength is set to the plaintext byte count so it matches the new body rather
            // than the ciphertext.
            request.ContentLength = dataBytes.Length;
            // Stores the decrypting app's id for components later in the same request.
            context.Items["EncryptionAppId"] = appId;
        }
        /// <summary>
        /// Base64-decodes the data, then pads key and IV with spaces and cuts them to 32 and 16
        /// bytes. For example, key "abc" becomes "abc" plus 29 spaces, which is 32 bytes, giving
        /// AES-256 with Aes.Create's default CBC mode and PKCS7 padding.
        /// </summary>
        public static async Task<string> AESDecrypt(string Data, string Key, string Vector)
        {
            // Invalid Base64 throws here, outside the try block, so the exception reaches the
            // caller instead of producing null.
            var encryptedBytes = Convert.FromBase64String(Data);
            Byte[] keyBytes = new Byte[32];
            Array.Copy(Encoding.UTF8.GetBytes(Key.PadRight(keyBytes.Length)), keyBytes, keyBytes.Length);

            Byte[] ivBytes = new Byte[16];
            Array.Copy(Encoding.UTF8.GetBytes(Vector.PadRight(ivBytes.Length)), ivBytes, ivBytes.Length);
            Byte[] decryptData = null;
            var aes = Aes.Create();
            try
            {
                using (MemoryStream Memory = new MemoryStream(encryptedBytes))
                //将数据解密后，读入内存流中
                {
                    using (CryptoStream Decryptor = new CryptoStream(Memory, aes.CreateDecryptor(keyBytes, ivBytes), CryptoStreamMode.Read)) //创建加密对象
                    {
                        using (MemoryStream originalMemory = new MemoryStream())
                        {
                            Byte[] buffer = new Byte[1024];
                            Int32 readBytes = 0;
                            // Decrypts in 1024-byte chunks until the CryptoStream reports no more
                            // data.
                            while ((readBytes = Decryptor.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                await originalMemory.WriteAsync(buffer, 0, readBytes);     //解密数据
                            }
                            decryptData = originalMemory.ToArray();   //转换成数组
                        }
                    }
                }
            }
            catch
            {
                decryptData = null;
            }

            if (decryptData == null)
            {
                return null;
            }
            return Encoding.UTF8.GetString(decryptData);
        }
    }
}
