/*
 * Declares two-way lookups between real request paths or field names and their names under a given
 * skin, and a lookup of the skin that a skin path belongs to.
 */
namespace BrabeRio.ApiAuthorization.Common
{
    /// <summary>
    /// 皮肤映射提供者：真实路径/字段名与皮肤名之间的双向查找。
    /// </summary>
    public interface ISkinMappingProvider
    {
        void RefreshMappings();

        string? MapPathToSkin(string skin, string realPath);

        string? MapPathToRealByToPath(string skinPath);

        string MapFieldToSkin(string skin, string field);

        string MapFieldToReal(string skin, string field);

        IReadOnlyDictionary<string, string> GetFieldMap(string skin);

        string? GetSkinByToPath(string skinPath);
    }
}
