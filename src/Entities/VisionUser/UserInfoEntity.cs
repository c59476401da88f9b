/*
 * Maps the userinfo table of the database located by VisionUserContextLocator and carries the
 * DbShardStrategyIdentity attribute. Each property names its lower-case column explicitly, and
 * string columns declare varchar lengths that bound what the database accepts. Id is the long key;
 * userId, imei2, os and uuid are [Required], and the other strings have no [Required]. The
 * DateTime, int and bool columns are non-nullable, so an unset value is stored as its default,
 * e.g. DateTime.MinValue for lastLoginTime or false for isLogin.
 */
#nullable disable
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using BrabeRio.ApiAuthorization.DbContextLocator;
using BrabeRio.Core.Database;
using BrabeRio.CSDataBase.Base;

namespace BrabeRio.ApiAuthorization.Entities.VisionUser
{
    /// <summary>
    /// VisionUser库的UserInfo表
    /// </summary>
    [Table("userinfo")]
    [DbShardStrategyIdentity]
    public class UserInfoEntity : BaseEntity, IEntity<VisionUserContextLocator>
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        [Key] [Column("id")]
        public long Id { get; set; }

        /// <summary>
        /// 用户ID
        /// </summary>
        [Required]
        [Column("userId",TypeName = "varchar(32)")]
        public string UserId { get; set; }

        /// <summary>
        /// 设备ID
        /// </summary>
        [Required]
        [Column("imei2", TypeName = "varchar(32)")]
        public string Imei2 { get; set; }

        /// <summary>
        /// 设备OS
        /// </summary>
        [Required]
        [Column("os", TypeName = "varchar(10)")]
        public string OS { get; set; }

        /// <summary>
        /// UUID
        /// </summary>
        [Required]
        [Column("uuid", TypeName = "varchar(50)")]
        public string Uuid { get; set; }

        /// <summary>
        /// 谷歌CID
        /// </summary>
        [Column("gaid", TypeName = "varchar(50)")]
        public string Gaid { get; set; }

        /// <summary>
        /// 用户最后一次登录时间
        /// </summary>
        [Column("lastLoginTime")]
        public DateTime LastLoginTime { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        [Column("createTime")]
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// 更新时间
        /// </summary>
        [Column("updateTime")]
        public DateTime UpdateTime { get; set; }

        /// <summary>
        /// varchar(45) fits the longest textual IPv6 address, which has an embedded IPv4 tail and
        /// is 45 characters.
        /// </summary>
        [Column("ip", TypeName = "varchar(45)")]
        public string Ip { get; set; }

        /// <summary>
        /// 国家地区
        /// </summary>
        [Column("country", TypeName = "varchar(10)")]
        public string Country { get; set; }

        /// <summary>
        /// 邮箱
        /// </summary>
        [Column("email", TypeName = "varchar(50)")]
        public string Email { get; set; }
        /// <summary>
        /// 模式
        /// </summary>
        [Column("mode", TypeName = "varchar(50)")]
        public string Mode { get; set; }
        /// <summary>
        /// memberNumber编号
        /// </summary>
        [Column("memberNumber", TypeName = "varchar(50)")]
        public string MemberNumber { get; set; }
        ///<summary>
        /// 用户昵称
        ///</summary>
        [Column("nickName", TypeName = "varchar(64)")]
        public string NickName { get; set; }
        ///<summary>
        /// 用户头像
        ///</summary>
        [Column("avatar", TypeName = "varchar(256)")]
        public string Avatar { get; set; }
        ///<summary>
        /// 用户渠道id
        ///</summary>
        [Column("appId")]
        public int AppId { get; set; }

        /// <summary>
        /// 手机号
        /// </summary>
        [Column("phoneNumber", TypeName = "varchar(50)")]
        public string PhoneNumber { get; set; }

        /// <summary>
        /// 登录状态 0 未登录 1 登录
        /// </summary>
        [Column("isLogin")]
        public bool IsLogin { get; set; }
    }
}
