namespace BrabeRio.ApiAuthorization.Entities;

/// <summary>
/// 应用类型, stored as an int in App.AppType.
/// </summary>
public enum AppTypeEnum
{
}
