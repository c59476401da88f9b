/*
 * Tells who is signed in and which parameters the request sent, and reads both again from the
 * IHttpContextAccessor on every property access. Current rebuilds the user from the MemberNumber
 * claim alone, and RequestParams copies HttpParaHelper's values with lower-cased keys.
 */
using System.Collections.Specialized;
using BrabeRio.ApiAuthorization.Entities.VisionUser;
using BrabeRio.Core.DependencyInjection;
using BrabeRio.Tools.Helper;
using Microsoft.AspNetCore.Http;

namespace BrabeRio.ApiAuthorization.Account;

/// <summary>
/// The user of the authenticated principal, by its MemberNumber claim.
/// </summary>
public class CurrentUser : ICurrentUser, IScoped
{
    public const string MemberNumberClaim = "MemberNumber";

    private readonly IHttpContextAccessor _httpContext;

    public CurrentUser(IHttpContextAccessor httpContext)
    {
        _httpContext = httpContext;
    }

    public UserInfoEntity? Current
    {
        get
        {
            var principal = _httpContext.HttpContext?.User;
            var memberNumber = principal?.FindFirst(MemberNumberClaim)?.Value;
            // An unauthenticated principal and a missing or empty claim both give null.
            if (principal?.Identity?.IsAuthenticated != true || string.IsNullOrEmpty(memberNumber))
            {
                return null;
            }

            return new UserInfoEntity { MemberNumber = memberNumber };
        }
    }

    public NameValueCollection RequestParams
    {
        get
        {
            var nvc = new NameValueCollection();
            var context = _httpContext.HttpContext;
            if (context == null)
            {
                return nvc;
            }

            var dic = HttpParaHelper.GetDic(context);
            foreach (var item in dic.Keys)
            {
                // Add appends rather than replaces, so keys that differ only in case, such as
                // UserId and userid, become one key whose indexer returns both values joined by a
                // comma.
                nvc.Add(item.ToLower(), dic[item]);
            }

            return nvc;
        }
    }
}
