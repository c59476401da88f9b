namespace BrabeRio.ApiAuthorization.Attribute
{
    /// <summary>
    /// 标记 强制 需要加密
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class EncryptionForceAttribute : System.Attribute
    {
        /// <summary>
        /// Marker only; it carries no data and is read elsewhere by reflection.
        /// </summary>
        public EncryptionForceAttribute()
        {

        }
    }
    /// <summary>
    /// 标记 请求类 响应类 忽略加密
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class EncryptionIgnoreAttribute : System.Attribute
    {
        /// <summary>
        /// Marker for request or response types and actions that skip encryption.
        /// </summary>
        public EncryptionIgnoreAttribute()
        {

        }
    }
}
