using System;

namespace BrabeRio.ApiAuthorization.Common
{
    /// <summary>
    /// 皮肤中间件共用的「非皮肤 Header」常量与判定。
    ///
    /// 这类 Header 是路由/能力层控制字段，与 Swagger 生成的可见字段（parameters）无关，
    /// 生成与中间件跳过处理必须使用同一口径，避免字段映射与运行时不一致。
    /// </summary>
    public static class SkinHeaderConstants
    {
        /// <summary>
        /// 非皮肤 Header 名称列表（固定，不变）。
        /// </summary>
        public static readonly string[] NonSkinHeaders =
        {
            "EncryptionVersion",
            "EncryptionIgnore",
        };

        /// <summary>
        /// 判断给定字段名是否为非皮肤 Header（大小写不敏感）。
        /// </summary>
        public static bool IsNonSkinHeader(string name)
        {
            // Null or blank names are never treated as non-skin headers.
            if (string.IsNullOrWhiteSpace(name)) { return false; }
            foreach (string k in NonSkinHeaders)
            {
                if (string.Equals(name, k, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }
    }
}
