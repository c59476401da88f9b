/*
 * Exercises the data layer of the example host against the real databases and Redis: the app
 * cache, the two imei2-sharded repositories and the single-device Redis keys. Each test resolves
 * services from a new scope of the shared host and seeds or inspects rows through ExampleHost.Sql.
 * For sharded tables it scans all ten vision_ad_N databases to prove a row landed only on the
 * shard MemberNumberGenerator picks for its imei2. Fresh imei2 and member values per test keep
 * runs from colliding with rows or keys left by earlier runs.
 */
using BrabeRio.ApiAuthorization.Entities.VisionAD;
using BrabeRio.ApiAuthorization.Entities.VisionUser;
using BrabeRio.ApiAuthorization.Repositories;
using BrabeRio.ApiAuthorization.Repositories.VisionAd;
using BrabeRio.ApiAuthorization.Unity;
using BrabeRio.Core;
using BrabeRio.CSRedis.Interface;
using Microsoft.Extensions.DependencyInjection;
using Org.BouncyCastle.Security;
using Xunit;
using static BrabeRio.ApiAuthorization.Tests.ExampleHost;

namespace BrabeRio.ApiAuthorization.Tests;

/// <summary>
/// Shares the one ExampleHost fixture of the "example" collection with the other host-backed
/// classes; the assembly turns off parallel runs, so these tests never hit the databases or
/// ServiceLocator at the same time.
/// </summary>
[Collection("example")]
public class DataTests
{
    private readonly ExampleHost _host;

    public DataTests(ExampleHost host)
    {
        _host = host;
        // Creating a client starts the test server, so the host and its services exist before Get
        // or the static RedisKeyManager calls below run.
        host.CreateClient();
    }

    /// <summary>
    /// Each call opens a new scope, so scoped services such as the repositories come back as new
    /// instances; the cache test relies on this to show cached values outlive one repository
    /// instance.
    /// </summary>
    private T Get<T>() where T : notnull => _host.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// The prefix plus the first 20 hex digits of a new GUID gives 26 characters, unique per call,
    /// so sharded rows from earlier runs never match.
    /// </summary>
    private static string NewImei2() => "imei2-" + Guid.NewGuid().ToString("N")[..20];

    /// <summary>The vision_ad_N databases whose table holds rows with this imei2.</summary>
    private static async Task<List<int>> ShardsHolding(string table, string imei2)
    {
        var shards = new List<int>();
        // Checks vision_ad_0 through vision_ad_9; a correctly sharded write shows up in exactly
        // one of them.
        for (var i = 0; i < 10; i++)
        {
            if (await Sql($"vision_ad_{i}", $"SELECT COUNT(*) FROM {table} WHERE imei2 = @imei2", ("@imei2", imei2)) > 0)
            {
                shards.Add(i);
            }
        }

        return shards;
    }

    /// <summary>
    /// After the first lookup, reads by either id or package are served from memory until
    /// InvalidateAppInfo drops them.
    /// </summary>
    [Fact]
    public async Task AppCacheRepository_ReadsTheRow_ThenFromMemory_UntilInvalidated()
    {
        // Removes any row left by an earlier run so the insert below does not duplicate AppId
        // 1900.
        await Sql("ai_vision_test", "DELETE FROM App WHERE AppId = @id", ("@id", 1900));
        await Sql("ai_vision_test", "INSERT INTO App (Name, CreateTime, Package, AppId, MD5Key) VALUES ('Cache', NOW(6), @package, @id, 'before')",
            ("@package", "com.braberio.cache"), ("@id", 1900));
        var repository = Get<AppCacheRepository>();

        // The first read goes by package, and the read by id must find the same row, which the
        // update below then changes behind the cache.
        Assert.Equal("before", repository.GetAppInfoByPackage("com.braberio.cache").MD5Key);
        var app = repository.GetAppInfoByAppId(1900);
        Assert.Equal("com.braberio.cache", app.Package);

        // Changes the row directly in the database, bypassing the repository, so only a cache hit
        // can still return "before".
        await Sql("ai_vision_test", "UPDATE App SET MD5Key = 'after' WHERE AppId = @id", ("@id", 1900));
        // New scopes give new repository instances, yet both lookups still see "before", so the
        // cache is shared beyond one instance and covers both keys.
        Assert.Equal("before", Get<AppCacheRepository>().GetAppInfoByAppId(1900).MD5Key);
        Assert.Equal("before", Get<AppCacheRepository>().GetAppInfoByPackage("com.braberio.cache").MD5Key);

        // Invalidating the app read by id also clears its package entry, as the next two reads
        // return "after".
        repository.InvalidateAppInfo(app);
        Assert.Equal("after", repository.GetAppInfoByAppId(1900).MD5Key);
        Assert.Equal("after", repository.GetAppInfoByPackage("com.braberio.cache").MD5Key);
        // An AppId with no row yields null rather than an exception.
        Assert.Null(repository.GetAppInfoByAppId(-5));
    }

    [Fact]
    public async Task UserInfoRepository_WorksOnTheShardThatTheImei2Selects()
    {
        var imei2 = NewImei2();
        var repository = Get<UserInfoRepository>();
        var now = DateTime.UtcNow;

        await repository.AddUserInfo(new UserInfoEntity
        {
            UserId = "user-1", Imei2 = imei2, OS = "android", Uuid = Guid.NewGuid().ToString(), AppId = 1001,
            LastLoginTime = now, CreateTime = now, UpdateTime = now, Ip = "2001:db8:85a3::8a2e:370:7334",
            MemberNumber = MemberNumberGenerator.Instance.Generate(imei2).MemberNumber
        });

        // The row must exist in exactly one vision_ad database, the one GetShardByImei2 names.
        Assert.Equal(new[] { MemberNumberGenerator.Instance.GetShardByImei2(imei2) }, await ShardsHolding("userinfo", imei2));
        Assert.True(await repository.IsExistByImei2Async(imei2, 1001));
        // Existence is checked per app: the same imei2 under AppId 1002 does not count.
        Assert.False(await repository.IsExistByImei2Async(imei2, 1002));
        Assert.Equal("user-1", (await repository.GetUserInfoByImei2(imei2, 1001))!.UserId);
        // An imei2 never written gives null.
        Assert.Null(await repository.GetUserInfoByImei2(NewImei2(), 1001));
    }

    [Fact]
    public async Task BindImei2InfoRepository_AddsReadsAndUpdatesOnTheImei2Shard_AndRefusesAnEmptyImei2()
    {
        var imei2 = NewImei2();
        var repository = Get<BindImei2InfoRepository>();

        await repository.AddBindImei2Info(new BindImei2InfoEntity { Imei2 = imei2, AppId = 1001, Channel = "store", CreateTime = DateTime.UtcNow, MemberNumber = "m-1" });
        var bound = await repository.GetBindImei2InfoByImei2(imei2, 1001);
        bound!.Channel = "ads";
        // The update returns the number of affected rows; 1 means the changed Channel hit exactly
        // the stored row on its shard.
        Assert.Equal(1, await repository.UpdateAsync(bound));

        Assert.Equal(new[] { MemberNumberGenerator.Instance.GetShardByImei2(imei2) }, await ShardsHolding("BindImei2Info", imei2));
        // Rereads through a new repository instance so the value comes from the database and not
        // from the object updated above.
        Assert.Equal("ads", (await Get<BindImei2InfoRepository>().GetBindImei2InfoByImei2(imei2, 1001))!.Channel);
        Assert.True(await repository.CheckIsExitImei2InfoByImei2(imei2, 1001));
        Assert.False(await repository.CheckIsExitImei2InfoByImei2(imei2, 1002));
        // An entity without Imei2, and an empty imei2 on reads, are refused with
        // InvalidParameterException.
        await Assert.ThrowsAsync<InvalidParameterException>(() => repository.AddBindImei2Info(new BindImei2InfoEntity()));
        await Assert.ThrowsAsync<InvalidParameterException>(() => repository.GetBindImei2InfoByImei2("", 1001));
        await Assert.ThrowsAsync<InvalidParameterException>(() => repository.CheckIsExitImei2InfoByImei2("", 1001));
    }

    [Fact]
    public void RedisKeyManager_BindsTheFirstDevice_AndExtendsOnlyExistingKeys()
    {
        // A fresh member number per run so no Redis key from an earlier run exists.
        var member = "member-" + Guid.NewGuid().ToString("N");
        var key = RedisKeyManager.CurrentUserMemberNumber + member;
        var factory = ServiceLocator.App.GetService<IRedisProviderFactory>()!;

        // Neither a refresh with an empty device nor an expire creates the key when it is missing.
        RedisKeyManager.RefreshRedisMemberNumber(member, "");
        RedisKeyManager.ExpireRedisMemberNumber(member);
        Assert.False(factory.CreateKeyProvider().KeyExists(key));

        // The first check binds device-a and passes; the same device passes again, and another
        // device fails.
        Assert.True(RedisKeyManager.CheckSingleDeviceLogin(member, "device-a"));
        Assert.True(RedisKeyManager.CheckSingleDeviceLogin(member, "device-a"));
        Assert.False(RedisKeyManager.CheckSingleDeviceLogin(member, "device-b"));
        // Expiring an existing key keeps its value, as the stored device is still device-a
        // afterwards.
        RedisKeyManager.ExpireRedisMemberNumber(member);
        Assert.Equal("device-a", factory.CreateStringProvider().StringGet(key));

        // A refresh with a device overwrites the binding, so device-b now passes.
        RedisKeyManager.RefreshRedisMemberNumber(member, "device-b");
        Assert.True(RedisKeyManager.CheckSingleDeviceLogin(member, "device-b"));
    }
}
