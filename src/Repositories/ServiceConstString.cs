/*
 * Each property calls ConfigurationHelper.GetEnvOrConfig with its own name as the key on every
 * access. It falls back to a fixed default only when that call returns null.
 */
using BrabeRio.ConfigBase;

namespace BrabeRio.ApiAuthorization.Repositories;

public class ServiceConstString
{
    public static string AppDBName => ConfigurationHelper.GetEnvOrConfig("AppDBName") ?? "vision_app";
    public static string DBCenterKey => ConfigurationHelper.GetEnvOrConfig("DBCenterKey") ?? "DBCenter";
    public static string AIDbKey => ConfigurationHelper.GetEnvOrConfig("AIDbKey") ?? "ai_vision_test";
    public static string AIDbName => ConfigurationHelper.GetEnvOrConfig("AIDbName") ?? "ai_vision_test";
    public static string VisionCenterDbName => ConfigurationHelper.GetEnvOrConfig("VisionCenterDbName") ?? "vision_center";
}
