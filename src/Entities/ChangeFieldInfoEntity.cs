using System.ComponentModel.DataAnnotations.Schema;
using BrabeRio.ApiAuthorization.DbContextLocator;
using BrabeRio.Core.Database;

namespace BrabeRio.ApiAuthorization.Entities;
/// <summary>
/// 注解表
/// </summary>

[Table("ChangeFieldInfo")]
public class ChangeFieldInfoEntity : BaseEntity, IEntity<VisionCenterDbContextLocator>
{
    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreateTime { get; set; }

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime UpdateTime { get; set; }

    /// <summary>
    /// 类型(1:域名 2:参数 3:header 4:返回值)
    /// </summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// 来源字段
    /// </summary>
    public string SourceField { get; set; } = string.Empty;

    /// <summary>
    /// 更改字段
    /// </summary>
    public string ToField { get; set; } = string.Empty;
}
