// Stand-in for the maker's BrabeRio.CSDataBase sharding (not served by any registry):
// a hash that is stable across processes and the shard database names it selects.
using System.Security.Cryptography;
using System.Text;

namespace BrabeRio.CSDataBase
{
    public interface IShardStrategy
    {
        int GetHashCode(string value);

        string GetVisionAdImei2(object imei2);

        string GetVisionAdDataBaseByIndex(object index);
    }

    public class HashShardStrategy : IShardStrategy
    {
        /// <summary>The first four bytes of the MD5 of the UTF-8 text, unlike string.GetHashCode the same in every process.</summary>
        public int GetHashCode(string value)
        {
            return BitConverter.ToInt32(MD5.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)), 0);
        }

        /// <summary>vision_ad_0 .. vision_ad_9, by the hash of the imei2.</summary>
        public string GetVisionAdImei2(object imei2)
        {
            return GetVisionAdDataBaseByIndex(Math.Abs(GetHashCode(Convert.ToString(imei2) ?? string.Empty) % 10));
        }

        public string GetVisionAdDataBaseByIndex(object index)
        {
            return $"vision_ad_{Convert.ToInt32(index)}";
        }
    }
}

namespace BrabeRio.CSDataBase.BaseEntities
{
    public enum ShardStrategyTypeEnum
    {
        HashImei2,
        HashDataBaseIndex,
        HashYearDataBaseMemberNumber,
        ImeiTwoMod,
        DbIndexMod,
        MemberNumberMod,
        MD5Hash2
    }
}

namespace BrabeRio.CSDataBase.Base
{
    /// <summary>Marks an entity whose rows are spread over shard databases.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DbShardStrategyIdentityAttribute : Attribute
    {
    }
}
