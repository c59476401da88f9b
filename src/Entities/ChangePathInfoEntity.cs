using System.ComponentModel.DataAnnotations.Schema;
using BrabeRio.ApiAuthorization.DbContextLocator;
using BrabeRio.Core.Database;
using BrabeRio.CSDataBase.Base;

namespace BrabeRio.ApiAuthorization.Entities
{
    /// <summary>
    /// VisionCenter -> ChangePathInfo，皮肤路径映射持久化表
    /// </summary>
    [Table("ChangePathInfo")]
    public class ChangePathInfoEntity : BaseEntity, IEntity<VisionCenterDbContextLocator>
    {
        /// <summary> 皮肤类型 </summary>
        public string Type { get; set; } = string.Empty;
        /// <summary> 源路径（如/api/v1-0-0/cmsSnsShow） </summary>
        public string SourcePath { get; set; } = string.Empty;
        /// <summary> 混淆后路径 </summary>
        public string ToPath { get; set; } = string.Empty;
        /// <inheritdoc/>
        public System.DateTime CreateTime { get; set; }
        /// <inheritdoc/>
        public System.DateTime UpdateTime { get; set; }
    }
}
