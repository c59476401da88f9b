/*
 * Guards every request under a path prefix, "/swagger" unless given, with HTTP Basic
 * authentication. UseSwaggerBasicAuth builds options when none are passed and registers
 * SwaggerBasicAuthMiddleware only when both username and password are non-blank. Otherwise it
 * registers nothing and returns false. For each guarded request the middleware enforces HTTPS when
 * required, then checks a per-address failure record. It then parses the Basic header and compares
 * the credentials in fixed time. The failure records sit in one concurrent dictionary shared by
 * all requests through a middleware instance. SwaggerBasicAuthOptions.FromConfiguration merges
 * registered options, configuration and, in Development only, built-in credentials.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace BrabeRio.ApiAuthorization.Swagger;

internal static class SwaggerBasicAuthExtensions
{
    /// <summary>
    /// The overloads default the options to configuration-derived values and the prefix to
    /// "/swagger"; the result reports whether the middleware was added.
    /// </summary>
    internal static bool UseSwaggerBasicAuth(this IApplicationBuilder app)
    {
        return UseSwaggerBasicAuth(app, options: null);
    }

    internal static bool UseSwaggerBasicAuth(this IApplicationBuilder app, SwaggerBasicAuthOptions options)
    {
        return UseSwaggerBasicAuth(app, options, pathPrefix: "/swagger");
    }

    internal static bool UseSwaggerBasicAuth(
        this IApplicationBuilder app,
        SwaggerBasicAuthOptions options,
        string pathPrefix)
    {
        ArgumentNullException.ThrowIfNull(app);

        var serviceProvider = app.ApplicationServices;
        // With no service provider, logger and environment are null, so FromConfiguration runs
        // without the Development fallback.
        var logger = serviceProvider?.GetService<ILoggerFactory>()?.CreateLogger<SwaggerBasicAuthOptions>();
        var environment = serviceProvider?.GetService<IHostEnvironment>();
        options ??= SwaggerBasicAuthOptions.FromConfiguration(environment, logger);

        // This fails closed: outside Development with no configured credentials, the pipeline is
        // left unchanged and false is returned.
        if (!options.HasValidCredentialConfiguration())
        {
            logger?.LogError(
                "Swagger 未启用：认证配置缺失或无效，需要同时提供 SwaggerAuthUsername 与 SwaggerAuthPassword。");
            return false;
        }

        // The extra arguments (options, pathPrefix) fit only the four-parameter constructor; next
        // and the logger are supplied by the pipeline and DI.
        app.UseMiddleware<SwaggerBasicAuthMiddleware>(options, pathPrefix);
        return true;
    }
}

/// <summary>
/// 保证 Swagger 入口默认 fail closed。Basic 凭据只能视作传输安全的受限访问门之一。
/// </summary>
public sealed class SwaggerBasicAuthMiddleware
{
    /// <summary>
    /// Once an address's failure count reaches this value, it is blocked for FailureBlockDuration.
    /// </summary>
    private const int MaxFailuresBeforeBlock = 5;

    private static readonly TimeSpan FailureBlockDuration = TimeSpan.FromMinutes(1);

    private readonly RequestDelegate _next;
    private readonly SwaggerBasicAuthOptions _options;
    private readonly ILogger<SwaggerBasicAuthMiddleware> _logger;
    /// <summary>
    /// Keyed by remote IP text; lives as long as the middleware instance and is shared by
    /// concurrent requests.
    /// </summary>
    private readonly ConcurrentDictionary<string, FailureState> _failures = new(StringComparer.Ordinal);
    private readonly PathString _pathPrefix;

    public SwaggerBasicAuthMiddleware(
        RequestDelegate next,
        SwaggerBasicAuthOptions options,
        ILogger<SwaggerBasicAuthMiddleware> logger)
        : this(next, options, logger, "/swagger")
    {
    }

    public SwaggerBasicAuthMiddleware(
        RequestDelegate next,
        SwaggerBasicAuthOptions options,
        ILogger<SwaggerBasicAuthMiddleware> logger,
        string pathPrefix)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // PathString throws for a non-empty prefix that does not start with '/', so a bad prefix
        // fails at construction.
        _pathPrefix = new PathString(pathPrefix);
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // The match is by whole segments, ignoring case: "/swagger" and "/Swagger/index.html" are
        // guarded, "/swaggerui" is not.
        if (!context.Request.Path.StartsWithSegments(_pathPrefix, StringComparison.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }

        // Every client without a known remote address shares the "unknown" key, and so one failure
        // counter.
        string source = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";

        // The request gets 403 with no challenge header, and this runs before the block check, so
        // such requests never add failures.
        if (_options.RequireHttps && !IsHttps(context.Request))
        {
            // 明文 HTTP 上不质询凭据，避免 Basic 凭据以明文传输
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        // Rejections while blocked do not call RecordFailure, so the block ends one minute after
        // the fifth failure, however many retries follow.
        if (IsBlocked(source))
        {
            await RejectAsync(context, source, "blocked");
            return;
        }

        // A missing or malformed header counts as a failure exactly like wrong credentials.
        if (!TryReadCredentials(
                context.Request.Headers.Authorization.ToString(),
                out string username,
                out string password) ||
            !CredentialsMatch(username, password))
        {
            RecordFailure(source);
            await RejectAsync(context, source, "failed");
            return;
        }

        // Success deletes the address's record, so four earlier failures are forgotten.
        _failures.TryRemove(source, out _);
        await _next(context);
    }


    /// <summary>
    /// The forwarded header counts only when TrustForwardedProto is set, and only if its whole
    /// value is "https"; a list such as "https,http" does not match.
    /// </summary>
    private bool IsHttps(HttpRequest request)
    {
        return request.IsHttps
            || (_options.TrustForwardedProto
                && string.Equals(request.Headers["X-Forwarded-Proto"].ToString(), "https", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Both comparisons always run (non-short-circuit &amp;), and FixedTimeEquals does not stop at
    /// the first differing byte.
    /// </summary>
    private bool CredentialsMatch(string username, string password)
    {
        bool usernameMatches = CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(username),
            Encoding.UTF8.GetBytes(_options.Username));

        bool passwordMatches = CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(password),
            Encoding.UTF8.GetBytes(_options.Password));

        return usernameMatches & passwordMatches;
    }

    /// <summary>
    /// The 401 with a Basic challenge makes browsers prompt for credentials, and no-store keeps the
    /// response out of caches; no body is written.
    /// </summary>
    private Task RejectAsync(HttpContext context, string source, string result)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        context.Response.Headers.WWWAuthenticate =
            $"Basic realm=\"{EscapeRealm(_options.Realm)}\"";
        context.Response.Headers.CacheControl = "no-store";

        _logger.LogWarning("Swagger Basic authentication {Result} for {Source} at {Path}",
            result,
            source,
            context.Request.Path);

        return Task.CompletedTask;
    }

    /// <summary>
    /// BlockedUntil of MinValue marks a counter still below the limit. An expired block removes the
    /// entry, so the next failure starts again at count 1.
    /// </summary>
    private bool IsBlocked(string source)
    {
        if (!_failures.TryGetValue(source, out FailureState state))
        {
            return false;
        }

        if (state.BlockedUntil == DateTimeOffset.MinValue)
        {
            return false;
        }

        if (state.BlockedUntil > DateTimeOffset.UtcNow)
        {
            return true;
        }

        _failures.TryRemove(source, out _);
        return false;
    }

    /// <summary>
    /// The first failure stores (1, MinValue) and the fourth (4, MinValue). The fifth stores (5,
    /// now + 1 minute), which IsBlocked then enforces.
    /// </summary>
    private void RecordFailure(string source)
    {
        _failures.AddOrUpdate(
            source,
            _ => new FailureState(1, DateTimeOffset.MinValue),
            (_, current) =>
            {
                int count = current.Count + 1;
                DateTimeOffset blockedUntil = count >= MaxFailuresBeforeBlock
                    ? DateTimeOffset.UtcNow.Add(FailureBlockDuration)
                    : DateTimeOffset.MinValue;
                return new FailureState(count, blockedUntil);
            });

        // Above 1024 tracked addresses, the sweep removes every entry not currently blocked,
        // including counters below the limit, because MinValue <= now. Removing while enumerating
        // is allowed for ConcurrentDictionary.
        if (_failures.Count <= 1024)
        {
            return;
        }

        foreach (var entry in _failures)
        {
            if (entry.Value.BlockedUntil <= DateTimeOffset.UtcNow)
            {
                _failures.TryRemove(entry.Key, out _);
            }
        }
    }

    /// <summary>
    /// The header must be "Basic &lt;base64&gt;". The split is at the first colon, so "admin:a:b"
    /// gives user "admin" and password "a:b". A missing colon or a colon at index 0 (empty
    /// username) is rejected.
    /// </summary>
    private static bool TryReadCredentials(string header, out string username, out string password)
    {
        username = string.Empty;
        password = string.Empty;

        if (!AuthenticationHeaderValue.TryParse(header, out AuthenticationHeaderValue value) ||
            !string.Equals(value.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(value.Parameter))
        {
            return false;
        }

        try
        {
            byte[] bytes = Convert.FromBase64String(value.Parameter.Trim());
            string credentials = Encoding.UTF8.GetString(bytes);
            int separatorIndex = credentials.IndexOf(':');
            if (separatorIndex <= 0)
            {
                return false;
            }

            username = credentials[..separatorIndex];
            password = credentials[(separatorIndex + 1)..];
            return true;
        }
        catch (FormatException)
        {
            // Invalid base64 ends here as a failed parse rather than an exception.
            return false;
        }
    }

    /// <summary>
    /// Backslashes are escaped before quotes; the reverse order would double the backslashes just
    /// added for quotes. A blank realm falls back to DefaultRealm.
    /// </summary>
    private static string EscapeRealm(string realm)
    {
        if (string.IsNullOrWhiteSpace(realm))
        {
            return SwaggerBasicAuthOptions.DefaultRealm;
        }

        return realm.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
    }

    /// <summary>
    /// This is immutable, so AddOrUpdate replaces the whole state rather than mutating it.
    /// </summary>
    private readonly record struct FailureState(int Count, DateTimeOffset BlockedUntil);
}

/// <summary>
/// The nullable properties let "not set" differ from false or empty. In FromConfiguration, a null
/// or blank value falls through to configuration.
/// </summary>
public class SwaggerAuthOptions
{
    public bool? Enabled { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? Realm { get; set; }
    public bool? RequireHttps { get; set; }
    public bool? TrustForwardedProto { get; set; }
}

public sealed class SwaggerBasicAuthOptions
{
    /// <summary>
    /// These are used only when the host environment reports Development and the matching value is
    /// blank.
    /// </summary>
    internal const string DevelopmentDefaultUsername = "swagger";

    internal const string DevelopmentDefaultPassword = "CHANGE_ME_PASSWORD";

    public const string DefaultRealm = "BrabeRio Swagger";

    public bool TrustForwardedProto { get; init; }

    /// <summary>
    /// This overload uses no host configuration and no registered options, so values come from
    /// environment variables and ServiceLocator.App.Configuration.
    /// </summary>
    public static SwaggerBasicAuthOptions FromConfiguration(
        IHostEnvironment environment = null,
        ILogger logger = null)
    {
        return FromConfiguration(environment, logger, null, null);
    }

    internal static SwaggerBasicAuthOptions FromConfiguration(
        IHostEnvironment environment,
        ILogger logger,
        IConfiguration hostConfiguration,
        SwaggerAuthOptions registeredOptions = null)
    {
        // Precedence runs from a non-blank registered value, to the environment variable, to
        // configuration, and all are trimmed. A registered Username of "  " therefore falls back
        // to SwaggerAuthUsername.
        IConfiguration configuration = SwaggerAuthConfiguration.TryGetConfiguration(logger, hostConfiguration);
        string username = !string.IsNullOrWhiteSpace(registeredOptions?.Username)
            ? registeredOptions.Username.Trim()
            : SwaggerAuthConfiguration.GetValue(SwaggerAuthConfiguration.UsernameKey, configuration)?.Trim();
        string password = !string.IsNullOrWhiteSpace(registeredOptions?.Password)
            ? registeredOptions.Password.Trim()
            : SwaggerAuthConfiguration.GetValue(SwaggerAuthConfiguration.PasswordKey, configuration)?.Trim();
        string realm = !string.IsNullOrWhiteSpace(registeredOptions?.Realm)
            ? registeredOptions.Realm.Trim()
            : SwaggerAuthConfiguration.GetValue(SwaggerAuthConfiguration.RealmKey, configuration)?.Trim();
        bool usingFallbackCredentials = false;
        // A null environment counts as not Development, so no built-in credentials are applied.
        bool allowFallbackCredentials = environment?.IsDevelopment() == true;

        if (string.IsNullOrWhiteSpace(username) && allowFallbackCredentials)
        {
            username = DevelopmentDefaultUsername;
            usingFallbackCredentials = true;
        }

        if (string.IsNullOrWhiteSpace(password) && allowFallbackCredentials)
        {
            password = DevelopmentDefaultPassword;
            usingFallbackCredentials = true;
        }

        // The warning fires if either the username or the password came from the built-in values.
        if (usingFallbackCredentials && logger != null)
        {
            logger.LogWarning(
                "Swagger Basic Auth 未配置完整凭据，正在使用默认凭据；如需更高安全性，请通过 SwaggerAuthUsername 和 SwaggerAuthPassword 覆盖。");
        }

        // Missing credentials become empty strings, which HasValidCredentialConfiguration rejects.
        // RequireHttps defaults to true and TrustForwardedProto to false when set nowhere.
        return new SwaggerBasicAuthOptions
        {
            Username = username ?? string.Empty,
            Password = password ?? string.Empty,
            Realm = string.IsNullOrWhiteSpace(realm) ? DefaultRealm : realm,
            RequireHttps = registeredOptions?.RequireHttps
                ?? SwaggerAuthConfiguration.GetBoolean(SwaggerAuthConfiguration.RequireHttpsKey, configuration, true),
            TrustForwardedProto = registeredOptions?.TrustForwardedProto
                ?? SwaggerAuthConfiguration.GetBoolean(SwaggerAuthConfiguration.TrustForwardedProtoKey, configuration, false)
        };
    }

    /// <summary>
    /// Both values must contain non-whitespace; a password of only spaces is invalid.
    /// </summary>
    public bool HasValidCredentialConfiguration()
    {
        return !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password);
    }

public string Username { get; init; } = string.Empty;

    public string Password { get; init; } = string.Empty;

    public string Realm { get; init; } = string.Empty;

    /// <summary>
    /// An instance created directly, not through FromConfiguration, also requires HTTPS unless told
    /// otherwise.
    /// </summary>
    public bool RequireHttps { get; init; } = true;
}
