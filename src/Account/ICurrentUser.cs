using System.Collections.Specialized;
using BrabeRio.ApiAuthorization.Entities.VisionUser;

namespace BrabeRio.ApiAuthorization.Account;

/// <summary>
/// 当前请求的用户
/// </summary>
public interface ICurrentUser
{
    /// <summary>
    /// The signed-in user, null when nobody is signed in.
    /// </summary>
    UserInfoEntity? Current { get; }

    /// <summary>
    /// The request's parameters, keys lower-cased.
    /// </summary>
    NameValueCollection RequestParams { get; }
}
