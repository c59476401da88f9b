/*
 * Exposes one action for each of the library's filters and attributes, so each can be called over
 * HTTP, and one action that throws chosen exceptions. Sign, Intranet and Login get their filters
 * through ServiceFilter, so those filter types must be registered in the container. Most actions
 * echo their input inside ResultInfo.Success, which shows what reached the action after the
 * filters ran.
 */
using System.ComponentModel.DataAnnotations;
using BrabeRio.ApiAuthorization.Attribute;
using BrabeRio.ApiAuthorization.Common.Exception;
using BrabeRio.ApiAuthorization.Filter;
using Microsoft.AspNetCore.Mvc;

namespace BrabeRio.ApiAuthorization.Example.Controllers;

/// <summary>Actions that carry the library's filters as a web API would.</summary>
[Route("api/demo")]
public class DemoController : ControllerBase
{
    [HttpGet("sign")]
    [HttpPost("sign")]
    [ServiceFilter(typeof(SignVerifyAttribute))]
    public ResultInfo Sign(string? package, string? ts, string? appid, string? sign) => ResultInfo.Success(package);

    [HttpGet("intranet")]
    [ServiceFilter(typeof(IntranetGatewayAttribute))]
    public ResultInfo Intranet() => ResultInfo.Success();

    [HttpGet("login")]
    [ServiceFilter(typeof(LoginAttribute))]
    public ResultInfo Login(string? imei2) => ResultInfo.Success(imei2);

    [HttpPost("echo")]
    [ModelValidate]
    public ResultInfo Echo([FromBody] EchoRequest request, string? tag) => ResultInfo.Success(request);

    /// <summary>
    /// Echoes the value that encryption handling stored in HttpContext.Items under EncryptionAppId,
    /// next to the request.
    /// </summary>
    [HttpPost("force")]
    [EncryptionForce]
    public ResultInfo Force([FromBody] EchoRequest request) =>
        ResultInfo.Success(new { request, appId = HttpContext.Items["EncryptionAppId"] });

    [HttpPost("ignore")]
    [EncryptionIgnore]
    public ResultInfo Ignore([FromBody] EchoRequest request) => ResultInfo.Success(request);

    /// <summary>
    /// Picks the exception from kind: biz, bad and single throw the library's types with ErrorType
    /// 7, 2 and 6. Any other value, null included, throws InvalidOperationException.
    /// </summary>
    [HttpGet("throw")]
    public ResultInfo Throw(string? kind) => kind switch
    {
        "biz" => throw new BizException("biz failed", new { }, ErrorType.GetDataException),
        "bad" => throw new BadRequestException("bad request", new { }, ErrorType.ParameterException),
        "single" => throw new SingleDeviceException("other device", new { }, ErrorType.LoggedInOnAnotherDevice),
        _ => throw new InvalidOperationException("unexpected failure")
    };
}

/// <summary>
/// Rules for model validation: UserName must be present and non-empty, and Age must lie in 1 to 100
/// inclusive. An omitted Age binds as 0 and so fails Range.
/// </summary>
public class EchoRequest
{
    [Required]
    public string UserName { get; set; } = null!;

    [Range(1, 100)]
    public int Age { get; set; }
}
