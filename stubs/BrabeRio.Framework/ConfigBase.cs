// Stand-in for the maker's BrabeRio.ConfigBase (not served by any registry):
// settings from environment variables first, then the host's configuration.
using BrabeRio.Core;
using Microsoft.Extensions.Configuration;

namespace BrabeRio.ConfigBase
{
    public static class ConfigurationHelper
    {
        public static string? GetEnvOrConfig(string key)
        {
            return Environment.GetEnvironmentVariable(key) ?? ServiceLocator.App.Configuration?[key];
        }

        /// <summary>
        /// A MySQL connection string for database on the server entry that configuration holds
        /// under section:index (Server, Port, User, Password).
        /// </summary>
        public static string GetConnectionString(string database, string section, string index)
        {
            var server = ServiceLocator.App.Configuration?.GetSection($"{section}:{index}");
            return $"Server={server?["Server"]};Port={server?["Port"] ?? "3306"};Database={database};" +
                   $"User ID={server?["User"]};Password={server?["Password"]};";
        }
    }
}
