/*
 * Translates request and response bodies between a skin's field names and the real ones, and
 * prepares the content used for signature checks. The skin comes from the ChangeSkinType item, or
 * otherwise from the OriginalToPath item through GetSkinByToPath; SkinUriMiddleware sets both, so
 * it has to run earlier. Request parameters are read in their incoming, skin-named form before
 * anything is rewritten, so SignContent reflects what the client sent. Query keys and JSON request
 * bodies are then mapped to real names, and the rest of the pipeline writes into a memory buffer.
 * A JSON response is mapped back to skin names before being copied to the real body. Without a
 * skin, only SignContent is set and the response is copied unchanged.
 */
using Microsoft.AspNetCore.Http;
using System.Collections.Specialized;
using BrabeRio.ApiAuthorization.Common;

namespace BrabeRio.ApiAuthorization.MiddleWare;

public class SkinBodyMiddleware
{
    private readonly RequestDelegate _next;

    public SkinBodyMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, ISkinMappingProvider provider)
    {
        string? skin = null;

        // 优先级 1：从 Items 获取皮肤（中间件设置的）
        if (context.Items.TryGetValue("ChangeSkinType", out var fromItems) && 
            fromItems is string fromItemsSkin && 
            !string.IsNullOrWhiteSpace(fromItemsSkin))
        {
            skin = fromItemsSkin;
        }
        // 优先级 2：如果 Items 中没有皮肤，从原始 URL 判断皮肤
        else if (context.Items.TryGetValue("OriginalToPath", out var originalToPath) && 
                 originalToPath is string path && 
                 !string.IsNullOrWhiteSpace(path))
        {
            skin = provider.GetSkinByToPath(path);
        }

        var parameters = await GetRequestParamsAsync(context);
        
        // When a skin is active, the sign parameter is excluded under its skin name;
        // NameValueCollection lookups ignore case, so this matches the lower-cased keys.
        var keyWordSign = "sign";
        if(!string.IsNullOrEmpty(skin))
        {
            keyWordSign = provider.MapFieldToSkin(skin, keyWordSign);
        }
        parameters.Remove(keyWordSign);
        var sortedKeys = parameters.AllKeys.OrderBy(key => key);
        // Values are concatenated in key order with no separator, so a=1, b=2 and sign=x give
        // "12". The Remove above also alters the collection cached in Items, so later reads of
        // that entry see no sign.
        var signContent = string.Join("", sortedKeys.Select(key => parameters[key]));
        context.Items["SignContent"] = signContent;

        if (!string.IsNullOrWhiteSpace(skin) && context.Request.Query.Count > 0)
        {
            var queryBuilder = new Microsoft.AspNetCore.Http.Extensions.QueryBuilder();
            foreach (var kvp in context.Request.Query)
            {
                // Multiple values for one key are joined by commas into a single value before
                // being added under the real name.
                var realKey = provider.MapFieldToReal(skin, kvp.Key);
                queryBuilder.Add(realKey, kvp.Value.ToString());
            }
            context.Request.QueryString = queryBuilder.ToQueryString();
        }

        if (!string.IsNullOrWhiteSpace(skin) && IsJson(context.Request.ContentType))
        {
            // Buffering lets the body be read here and rewound; a non-empty body is then replaced
            // by a new stream holding the converted JSON.
            context.Request.EnableBuffering();
            using (var reader = new StreamReader(context.Request.Body, System.Text.Encoding.UTF8, false, -1, leaveOpen: true))
            {
                var body = await reader.ReadToEndAsync();
                context.Request.Body.Position = 0;

                if (!string.IsNullOrWhiteSpace(body))
                {
                    var converted = JsonFieldMapper.ToRealJson(skin, body, provider);
                    var bytes = System.Text.Encoding.UTF8.GetBytes(converted);
                    context.Request.Body = new MemoryStream(bytes);
                }
            }
        }

        // The response is captured in memory so it can be rewritten before anything reaches the
        // client.
        var originalBody = context.Response.Body;
        using var memStream = new MemoryStream();
        context.Response.Body = memStream;
        try
        {
            await _next(context);
        }
        catch
        {
            // Outer error handlers write to the real response body, not the disposed buffer.
            context.Response.Body = originalBody;
            throw;
        }

        memStream.Seek(0, SeekOrigin.Begin);
        using var respReader = new StreamReader(memStream, System.Text.Encoding.UTF8);
        var responseText = await respReader.ReadToEndAsync();
        // Rewound again because the reader consumed the buffer, and the unconverted branch copies
        // from position zero.
        memStream.Seek(0, SeekOrigin.Begin);

        if (!string.IsNullOrWhiteSpace(skin) && IsJson(context.Response.ContentType) && !string.IsNullOrWhiteSpace(responseText))
        {
            var converted = JsonFieldMapper.ToSkinJson(skin, responseText, provider);
            var bytes = System.Text.Encoding.UTF8.GetBytes(converted);
            // ContentLength is set from the converted bytes, because renamed fields change the
            // length.
            context.Response.ContentLength = bytes.Length;
            context.Response.Body = originalBody;
            await originalBody.WriteAsync(bytes, 0, bytes.Length);
        }
        else
        {
            context.Response.ContentLength = memStream.Length;
            context.Response.Body = originalBody;
            await memStream.CopyToAsync(originalBody);
        }
    }

    private static bool IsJson(string? contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType))
        {
            return false;
        }
        // This is a case-sensitive substring test, so "application/json; charset=utf-8" matches.
        return contentType.Contains("application/json")
               || contentType.Contains("text/json");
    }

    private static async Task<NameValueCollection> GetRequestParamsAsync(HttpContext context)
    {
        if (context == null)
        {
            return new NameValueCollection();
        }

        // Parameters are read once per request and cached in Items under
        // current_RequestParams_skin.
        if (context.Items.TryGetValue("current_RequestParams_skin", out var value) &&
            value is NameValueCollection cached)
        {
            return cached;
        }

        var result = new NameValueCollection();
        var request = context.Request;
        if (request == null)
        {
            return result;
        }

        foreach (var (key, value1) in request.Query)
        {
            Append(key, value1.ToString());
        }

        // Form and JSON values are added after the query, so a key present in both keeps the body
        // value: ?A=1 with {"a":2} yields a=2.
        if (request.HasFormContentType)
        {
            request.EnableBuffering();
            var form = await request.ReadFormAsync();
            foreach (var key in form.Keys)
            {
                Append(key, form[key].ToString());
            }

            request.Body.Position = 0;
        }
        else if (IsJson(request.ContentType) && request.ContentLength != 0)
        {
            // A ContentLength of 0 skips reading, while an unknown (null) length is still read.
            request.EnableBuffering();
            using (var reader = new StreamReader(request.Body, System.Text.Encoding.UTF8, false,-1, true))
            {
                var body = await reader.ReadToEndAsync();
                request.Body.Position = 0;

                if (!string.IsNullOrWhiteSpace(body))
                {
                    // Invalid JSON is ignored, which leaves only the query values.
                    try
                    {
                        using var json = System.Text.Json.JsonDocument.Parse(body);
                        if (json.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                        {
                            foreach (var prop in json.RootElement.EnumerateObject())
                            {
                                // Nested objects and arrays are stored as their raw JSON text.
                                Append(prop.Name, prop.Value.ToString());
                            }
                        }
                    }
                    catch (System.Text.Json.JsonException)
                    {
                    }
                }
            }
        }

        context.Items["current_RequestParams_skin"] = result;
        return result;

        void Append(string? key, string? value)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            // Keys are lower-cased, a repeated key overwrites the earlier value, and blank keys
            // are dropped.
            result[key.ToLowerInvariant()] = value ?? string.Empty;
        }
    }
}
