/*
 * Base for entities: an integer primary key the database assigns on insert, plus a deletion flag
 * that starts false.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrabeRio.ApiAuthorization;

public class BaseEntity
{
    /// <summary>
    /// 主键
    /// </summary>
    [Column]
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    /// <summary>
    /// 删除标记
    /// </summary>
    public bool IsDelete { get; set; } = false;
}
