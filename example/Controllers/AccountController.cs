/*
 * Signs the caller in by cookie as whatever member number is posted, with that number as the
 * principal's only claim, MemberNumber, which CurrentUser reads back on later requests.
 */
using System.Security.Claims;
using BrabeRio.ApiAuthorization.Account;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;

namespace BrabeRio.ApiAuthorization.Example.Controllers;

[Route("api/account")]
public class AccountController : ControllerBase
{
    /// <summary>Signs in as the member: the cookie's principal carries the MemberNumber claim.</summary>
    [HttpPost("signin")]
    public async Task<ResultInfo> SignIn(string memberNumber)
    {
        // A non-empty authentication type makes IsAuthenticated true, which CurrentUser.Current
        // requires.
        var identity = new ClaimsIdentity(new[] { new Claim(CurrentUser.MemberNumberClaim, memberNumber) },
            CookieAuthenticationDefaults.AuthenticationScheme);
        await HttpContext.SignInAsync(new ClaimsPrincipal(identity));
        return ResultInfo.Success(memberNumber);
    }
}
