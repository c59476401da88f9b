// Stand-in for the maker's BrabeRio.Log (not served by any registry): each call is handed on to the
// host's Microsoft.Extensions.Logging. Also BrabeRio.Extend's string ConvertToBoolean.
using BrabeRio.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;

namespace BrabeRio.Log
{
    public interface ILog
    {
        bool IsInfoEnabled { get; }

        bool IsDebugEnabled { get; }

        ILog GetLogger(string name);

        void Info(string message, object? data = null);

        void Debug(string message, object? data = null);

        void Error(string message, object? data = null, System.Exception? exception = null);
    }
}

namespace BrabeRio.Log.Manager
{
    public static class LogManager
    {
        public static ILog Log => new Logger("BrabeRio");

        private sealed class Logger(string name) : ILog
        {
            private ILogger Inner =>
                (ServiceLocator.App.GetService<ILoggerFactory>() ?? NullLoggerFactory.Instance).CreateLogger(name);

            public bool IsInfoEnabled => Inner.IsEnabled(LogLevel.Information);

            public bool IsDebugEnabled => Inner.IsEnabled(LogLevel.Debug);

            public ILog GetLogger(string loggerName) => new Logger(loggerName);

            public void Info(string message, object? data = null) => Write(LogLevel.Information, message, data, null);

            public void Debug(string message, object? data = null) => Write(LogLevel.Debug, message, data, null);

            public void Error(string message, object? data = null, System.Exception? exception = null) =>
                Write(LogLevel.Error, message, data, exception);

            private void Write(LogLevel level, string message, object? data, System.Exception? exception)
            {
                if (data is System.Exception dataException)
                {
                    (data, exception) = (null, dataException);
                }

                Inner.Log(level, exception, "{Message} {Data}", message, Format(data));
            }

            private static string Format(object? data)
            {
                try
                {
                    return data as string ?? (data == null ? string.Empty : JsonConvert.SerializeObject(data,
                        new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                }
                catch (JsonException)
                {
                    return data!.ToString() ?? string.Empty;
                }
            }
        }
    }
}

namespace BrabeRio.Extend
{
    public static class StringExtend
    {
        /// <summary>"true" (any case) and "1" are true; anything else, null included, is false.</summary>
        public static bool ConvertToBoolean(this string? value)
        {
            return value?.Trim() == "1" || (bool.TryParse(value, out var result) && result);
        }
    }
}
