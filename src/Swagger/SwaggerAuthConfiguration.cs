/*
 * Looks up one Swagger authentication setting by key across several sources and returns the first
 * value found. The order is the process environment variable, then the given configuration's
 * "SwaggerAuth" section, then that configuration's root, then the same two places in
 * ServiceLocator.App.Configuration. GetValue treats an empty environment variable as unset, while
 * GetRawValue stops at it. GetBoolean builds on GetValue and falls back to a caller default.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using BrabeRio.Core;

namespace BrabeRio.ApiAuthorization.Swagger;

internal static class SwaggerAuthConfiguration
{
    internal const string EnabledKey = "SwaggerAuthEnabled";
    internal const string UsernameKey = "SwaggerAuthUsername";
    internal const string PasswordKey = "SwaggerAuthPassword";
    internal const string RealmKey = "SwaggerAuthRealm";
    internal const string RequireHttpsKey = "SwaggerAuthRequireHttps";
    internal const string TrustForwardedProtoKey = "SwaggerAuthTrustForwardedProto";
    internal const string SectionName = "SwaggerAuth";

    internal static IConfiguration TryGetConfiguration(
        ILogger logger,
        IConfiguration hostConfiguration = null)
    {
        // With no host configuration, ServiceLocator.App.Configuration is used, so a null result
        // means neither source exists.
        var configuration = hostConfiguration ?? ServiceLocator.App.Configuration;

        if (configuration == null && logger != null)
        {
            logger.LogWarning("宿主配置与 App.Configuration 均不可用，Swagger 认证配置将只从环境变量读取。");
        }

        return configuration;
    }

    /// <summary>
    /// An empty environment variable falls through: SwaggerAuthUsername="" still lets a configured
    /// username win.
    /// </summary>
    internal static string GetValue(string key, IConfiguration configuration)
    {
        var environmentValue = Environment.GetEnvironmentVariable(key);
        if (!string.IsNullOrEmpty(environmentValue))
        {
            return environmentValue;
        }

        return GetConfigurationValue(key, configuration)
            ?? ServiceLocator.App.Configuration?.GetSection(SectionName)[key]
            ?? ServiceLocator.App.Configuration?[key];
    }

    /// <summary>
    /// Unlike GetValue, an environment variable set to "" is returned as-is and ends the lookup.
    /// </summary>
    internal static string GetRawValue(string key, IConfiguration configuration)
    {
        return Environment.GetEnvironmentVariable(key)
            ?? GetConfigurationValue(key, configuration)
            ?? ServiceLocator.App.Configuration?.GetSection(SectionName)[key]
            ?? ServiceLocator.App.Configuration?[key];
    }

    private static string GetConfigurationValue(string key, IConfiguration configuration)
    {
        var section = configuration?.GetSection(SectionName);

        // A key inside the "SwaggerAuth" section wins over the same key at the root; a null
        // configuration yields null.
        return section?[key] ?? configuration?[key];
    }

    /// <summary>
    /// bool.TryParse ignores case, so "True" or "false" parse, but "1" or "yes" return
    /// defaultValue, as does a missing key.
    /// </summary>
    internal static bool GetBoolean(string key, IConfiguration configuration, bool defaultValue)
    {
        return bool.TryParse(GetValue(key, configuration), out var value)
            ? value
            : defaultValue;
    }
}
