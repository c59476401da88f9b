/*
 * Tests MemberNumberGenerator without the web host: uniqueness of generated numbers and ids, how a
 * shard is recovered from a member number, and how the DataCenterId and WorkerId environment
 * variables are clamped into the id's bit fields. The last test constructs private instances so
 * the environment it sets is read fresh, and it clears that environment afterwards.
 */
using Xunit;

namespace BrabeRio.ApiAuthorization.Tests;

public class MemberNumberTests
{
    private static readonly MemberNumberGenerator Generator = MemberNumberGenerator.Instance;

    [Fact]
    public void Generate_GivesDistinctNumbersWhoseShardIsTheBaseIdsShard()
    {
        var shard = Generator.GetShardByImei2("imei2-member-test");
        // The 500 numbers for one imei2 must all differ, and each must carry, and decode back to,
        // the shard GetShardByImei2 gives for that imei2.
        var results = Enumerable.Range(0, 500).Select(_ => Generator.Generate("imei2-member-test")).ToList();

        Assert.Equal(500, results.Select(r => r.MemberNumber).Distinct().Count());
        Assert.All(results, r =>
        {
            Assert.Equal(shard, r.Shard);
            Assert.Equal(shard, Generator.GetShardFromMemberNumber(r.MemberNumber));
        });
        var ids = Enumerable.Range(0, 500).Select(_ => Generator.Generate()).ToList();
        Assert.Equal(500, ids.Distinct().Count());
        // A null imei2 still yields a member number longer than 10 characters.
        Assert.True(Generator.Generate(null).MemberNumber.Length > 10);
    }

    [Fact]
    public void GetShardFromMemberNumber_FallsBackToTheHashWithoutATrailingShardDigit()
    {
        // An empty number maps to shard 0. A non-digit last character, or the digit 9 with only 4
        // shards, falls back to the hash of the whole string, and 0 shards gives 0.
        Assert.Equal(0, Generator.GetShardFromMemberNumber(""));
        Assert.Equal(Generator.GetShardByImei2("12345x"), Generator.GetShardFromMemberNumber("12345x"));
        Assert.Equal(Generator.GetShardByImei2("12349", 4), Generator.GetShardFromMemberNumber("12349", 4));
        Assert.Equal(0, Generator.GetShardByImei2("any", 0));
    }

    [Theory]
    [InlineData("40", "5000", 31, 1023)]
    [InlineData("-3", "-1", 0, 0)]
    public void DataCenterIdAndWorkerId_AreClampedIntoTheirRanges(string dataCenterId, string workerId, long dataCenterBits, long workerBits)
    {
        Environment.SetEnvironmentVariable("DataCenterId", dataCenterId);
        Environment.SetEnvironmentVariable("WorkerId", workerId);
        try
        {
            var generator = (MemberNumberGenerator)Activator.CreateInstance(typeof(MemberNumberGenerator), nonPublic: true)!;
            var id = generator.Generate();
            // The data center id sits in 5 bits starting at bit 17 and the worker id in 10 bits
            // starting at bit 7, so 40 and 5000 come back as 31 and 1023, and negatives as 0.
            Assert.Equal(dataCenterBits, (id >> 17) & 31);
            Assert.Equal(workerBits, (id >> 7) & 1023);
        }
        finally
        {
            // Cleared in finally so later generators do not pick up these values.
            Environment.SetEnvironmentVariable("DataCenterId", null);
            Environment.SetEnvironmentVariable("WorkerId", null);
        }
    }
}
