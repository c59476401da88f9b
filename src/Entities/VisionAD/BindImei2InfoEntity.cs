/*
 * Maps the BindImei2Info table, tied through IEntity to the database located by
 * VisionUserContextLocator. Each row holds a device identifier, its app and channel columns, ad
 * and locale columns, and a required memberNumber.
 */
#nullable disable
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using BrabeRio.ApiAuthorization.DbContextLocator;
using BrabeRio.Core.Database;
using BrabeRio.CSDataBase.Base;

namespace BrabeRio.ApiAuthorization.Entities.VisionAD
{
    [Table("BindImei2Info")]
    [Serializable]
    public class BindImei2InfoEntity : BaseEntity, IEntity<VisionUserContextLocator>
    {
        [Column]
        public string MediaSource;

        /// <summary>
        /// A [Column] with no name keeps the property name as the column name. The only member here
        /// with an explicit name and type is MemberNumber.
        /// </summary>
        [Column]
        public string Imei2 { get; set; }

        [Column]
        public int AppId { get; set; }
        [Column]
        public string Channel { get; set; }

        /// <summary>
        /// RealAppid, RealChannel and TimeZone are nullable ints, while AppId is non-nullable and
        /// defaults to 0.
        /// </summary>
        [Column]
        public int? RealAppid { get; set; }

        [Column]
        public int? RealChannel { get; set; }

        [Column]
        public string AdId { get; set; }

        [Column]
        public string ThirdId { get; set; }

        [Column]
        public string Network { get; set; }

        [Column]
        public string Campaign { get; set; }

        [Column]
        public string Adgroup { get; set; }

        [Column]
        public string Region { get; set; }

        [Column]
        public string Gaid { get; set; }

        /// <summary>
        /// CreateTime is non-nullable, so a row saved without setting it stores DateTime.MinValue.
        /// </summary>
        [Column]
        public DateTime CreateTime { get; set; }

        [Column]
        public string Country { get; set; }

        [Column]
        public string IdFa { get; set; }

        [Column]
        public string Idfv { get; set; }

        [Column]
        public string DistinctId { get; set; }

        [Column]
        public bool IsReviewer { get; set; }

        [Column]
        public string RegistrationToken { get; set; }

        [Column]
        public string AppsFlyerId { get; set; }

        [Column]
        public string Language { get; set; }

        [Column]
        public int? TimeZone { get; set; }

        /// <summary>
        /// The empty-string default together with [Required] keeps a newly created row from
        /// carrying NULL here unless null is assigned explicitly.
        /// </summary>
        [Required]
        [Column("memberNumber", TypeName = "varchar(64)")]
        public string MemberNumber { get; set; } = string.Empty;
    }
}
