using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using BrabeRio.ApiAuthorization.DbContextLocator;
using BrabeRio.Core.Database;


namespace BrabeRio.ApiAuthorization.Entities;
/// <summary>
/// 应用管理
/// </summary>
[Table("App")]

[Serializable]
public class AppEntity : BaseEntity, IEntity<AIVisionMainDbContextLocator>
{

	/// <summary>
	/// 自增长
	/// </summary>
	[Column]
	[Key]
	public int Id { get; set; }

	/// <summary>
	/// md5key
	/// </summary>
	[Column]
	public string? MD5Key { get; set; }

	/// <summary>
	/// 加密key
	/// </summary>
	[Column]
	public string? EncryptionKey { get; set; }

	/// <summary>
	/// 名
	/// </summary>
	[Column]
	public string Name { get; set; } = null!;

	/// <summary>
	/// 创建时间
	/// </summary>
	[Column]
	public DateTime CreateTime { get; set; }

	[Column]
	public string? WebShareUrl { get; set; }

	/// <summary>
	/// 排序
	/// </summary>
	[Column]
	public int Sort { get; set; }

	[Column]
	public string? Package { get; set; }

	[Column]
	public string? Company { get; set; }

	[Column]
	public bool? IsOffline { get; set; }

	/// <summary>
	/// 系统分类(1: PC   IOS   2: PC   ➕Android)
	/// </summary>
	[Column]
    public int SystemPlatformType { get; set; }

    /// <summary>
    /// A separate column from the Id key; nothing here ties the two.
    /// </summary>
    [Column]
    public int AppId { get; set; }

    [Column]
    public string? Version { get; set; }

    /// <summary>
    /// 掉线报警
    /// </summary>
    [Column]
    public string? AlarmUrl { get; set; }

    [Column]
    public AppTypeEnum AppType { get; set; } 
    
    [Column]
    public string? AppStoreAppId { get; set; }


}
