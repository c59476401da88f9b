/*
 * Detects a skin from the incoming path and stores it, together with the original path, in Items
 * for SkinBodyMiddleware. It also rewrites the request path to the real route when a mapping
 * exists.
 */
using Microsoft.AspNetCore.Http;
using BrabeRio.ApiAuthorization.Common;

namespace BrabeRio.ApiAuthorization.MiddleWare;

public class SkinUriMiddleware
{
    private readonly RequestDelegate _next;

    public SkinUriMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, ISkinMappingProvider provider)
    {
        var path = context.Request.Path.Value ?? string.Empty;
        // 性能优化：只获取一次皮肤名，避免多次调用 GetSkinByToPath
        var skin = provider.GetSkinByToPath(path);
        if (!string.IsNullOrWhiteSpace(skin))
        {
            context.Items["ChangeSkinType"] = skin;
            context.Items["OriginalToPath"] = path;
        }

        // The real path is looked up independently of the skin check, and an empty result leaves
        // the path as it was.
        var mappedPath = provider.MapPathToRealByToPath(path);
        if (!string.IsNullOrWhiteSpace(mappedPath))
        {
            context.Request.Path = new PathString(mappedPath);
        }

        await _next(context);
    }
}
