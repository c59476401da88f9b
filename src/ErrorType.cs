namespace BrabeRio.ApiAuthorization;

/// <summary>
/// Result status codes carried in ResultInfo's "status"; 0 is success.
/// </summary>
public enum ErrorType
{
    None = 0,
    SystemError = 1,
    ParameterException = 2,
    AppAuthorizationFailed = 3,
    CustomizeErrorPrompts = 4,
    NotLoggedIn = 5,
    LoggedInOnAnotherDevice = 6,
    GetDataException = 7
}
