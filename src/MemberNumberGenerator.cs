/*
 * Produces numeric member numbers and plain 64-bit IDs in a Snowflake-style layout: milliseconds
 * since a fixed epoch, then a data-center ID, a worker ID and a per-millisecond sequence. The
 * process-wide Instance resolves both machine IDs once from configuration, and NextId serializes
 * generation under a lock. A member number appends a shard index computed by hashing a
 * caller-supplied base ID. The same hash routine maps member numbers or device identifiers back to
 * shards.
 */
using System;
using BrabeRio.ConfigBase;
using BrabeRio.CSDataBase;

namespace BrabeRio.ApiAuthorization;

/// <summary>
/// 会员号生成器
/// 基于Snowflake思想生成数字会员号，包含时间戳、机器码、序列号等信息
/// </summary>
public sealed class MemberNumberGenerator
{
    public static MemberNumberGenerator Instance { get; } = new MemberNumberGenerator();
    
    // 各部分位数
    private const int WorkerIdBits = 10;
    private const int DataCenterIdBits = 5;
    /// <summary>
    /// With 7 sequence bits a worker can issue 128 IDs per millisecond. Together the low 22 bits
    /// hold the data center, worker and sequence.
    /// </summary>
    private const int SequenceBits = 7;
    
    // 掩码
    private const int MaxWorkerId = -1 ^ (-1 << WorkerIdBits); // 1023
    /// <summary>
    /// -1 &lt;&lt; 5 clears the low five bits, and XOR with -1 keeps only those. The same trick
    /// gives the worker and sequence masks.
    /// </summary>
    private const int MaxDataCenterId = -1 ^ (-1 << DataCenterIdBits); // 31
    private const int SequenceMask = -1 ^ (-1 << SequenceBits); // 127
    
    // 时间起点
    private const long Twepoch = 1577836800000L;
    
    private readonly int _workerId;      // 机器ID
    private readonly int _dataCenterId;  // 数据中心ID
    
    /// <summary>
    /// The sequence and the last timestamp are read and changed only inside the lock in NextId.
    /// </summary>
    private long _sequence = 0;
    private readonly object _lock = new object();
    private long _lastTimestamp = -1L;
    
    /// <summary>
    /// 构造函数
    /// </summary>
    private MemberNumberGenerator()
    {
        _dataCenterId = ResolveDataCenterId();
        _workerId = ResolveWorkerId();
    }
    
    /// <summary>
    /// 生成会员号
    /// 结构：雪花ID + 分片
    /// 使用雪花算法生成唯一ID，并追加分片位用于后续分表路由
    /// </summary>
    public MemberNumberResult Generate(string? baseId, int shardCount = 10)
    {
        // Without a base ID a random GUID is hashed instead. The shard is then kept only as the
        // number's trailing digits.
        if (string.IsNullOrWhiteSpace(baseId))
        {
            baseId = Guid.NewGuid().ToString("N");
        }
        var shard = ComputeShardIndex(baseId, shardCount);
        
        var id = NextId();
        // Shard digits are appended as text: ID 4194435331 with shard 7 gives "41944353317". With
        // the default 10 shards this is always a single digit, which GetShardFromMemberNumber
        // reads back.
        var memberNumber = $"{id}{shard}";
        return new MemberNumberResult { MemberNumber = memberNumber, Shard = shard };
    }
    
    /// <summary>
    /// 生成雪花ID
    /// </summary>
    public long Generate()
    {
        return NextId();
    }
    
    /// <summary>
    /// 根据会员号获取分表索引
    /// </summary>
    public int GetShardFromMemberNumber(string memberNumber, int shardCount = 10)
    {
        if (string.IsNullOrWhiteSpace(memberNumber))
        {
            return 0;
        }

        // Fast path: a trailing digit below shardCount is taken as the shard. Otherwise the whole
        // string is hashed.
        var last = memberNumber[^1];
        if (char.IsDigit(last))
        {
            var digit = (int)char.GetNumericValue(last);
            if (digit >= 0 && digit < shardCount)
            {
                return digit;
            }
        }

        return ComputeShardIndex(memberNumber, shardCount);
    }

    /// <summary>
    /// 生成下一个雪花ID
    /// </summary>
    private long NextId()
    {
        lock (_lock)
        {
            var timestamp = CurrentTimeMillis();
            
            // 时钟回退检测
            if (timestamp < _lastTimestamp)
            {
                // It throws instead of waiting, because reusing an earlier millisecond could
                // repeat an ID already issued.
                throw new InvalidOperationException("Clock moved backwards, refusing to generate id");
            }
            
            // 同毫秒内序列号递增
            if (timestamp == _lastTimestamp)
            {
                // Masking wraps 127 back to 0. Reaching 0 means all 128 values for this
                // millisecond are used, so the call below spins until the clock advances.
                _sequence = (_sequence + 1) & SequenceMask;
                if (_sequence == 0)
                {
                    // 序列号用完，等待下一毫秒
                    timestamp = WaitNextMillis(_lastTimestamp);
                }
            }
            else
            {
                // A new millisecond restarts the sequence at 0.
                _sequence = 0;
            }
            
            _lastTimestamp = timestamp;
            
            // From high to low bits the layout is: timestamp offset, 5-bit data center, 10-bit
            // worker, 7-bit sequence. Example: offset 1000, data center 1, worker 2 and sequence 3
            // give 1000<<22 + 1<<17 + 2<<7 + 3 = 4194435331.
            return ((timestamp - Twepoch) << (DataCenterIdBits + WorkerIdBits + SequenceBits))
                   | (long)(_dataCenterId << (WorkerIdBits + SequenceBits))
                   | (long)(_workerId << SequenceBits)
                   | _sequence;
        }
    }
    
    /// <summary>
    /// 等待下一毫秒
    /// </summary>
    private static long WaitNextMillis(long lastTimestamp)
    {
        var timestamp = CurrentTimeMillis();
        while (timestamp <= lastTimestamp)
        {
            timestamp = CurrentTimeMillis();
        }
        return timestamp;
    }
    
    /// <summary>
    /// 获取当前毫秒时间戳
    /// </summary>
    private static long CurrentTimeMillis()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
    
    /// <summary>
    /// 获取数据中心ID（通过配置确定）
    /// </summary>
    private static int ResolveDataCenterId()
    {
        var configured = ConfigurationHelper.GetEnvOrConfig("DataCenterId");
        if (!string.IsNullOrWhiteSpace(configured) && int.TryParse(configured, out var dcId))
        {
            // The value is clamped to 0..31, so 40 becomes 31 and -3 becomes 0. An absent or
            // non-numeric setting gives 0.
            return Math.Max(0, Math.Min(MaxDataCenterId, dcId));
        }
        return 0;
    }

    /// <summary>
    /// 获取工作机器ID（通过配置确定，否则随机生成）
    /// </summary>
    private static int ResolveWorkerId()
    {
        var configured = ConfigurationHelper.GetEnvOrConfig("WorkerId");
        if (!string.IsNullOrWhiteSpace(configured) && int.TryParse(configured, out var workerId))
        {
            return Math.Max(0, Math.Min(MaxWorkerId, workerId));
        }
        // Random fallback, drawn anew on each process start. The C# remainder keeps the dividend's
        // sign, so % 1024 yields -1023..1023, and Math.Abs maps that into 0..1023.
        return Math.Abs(BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0) % 1024);
    }

    public int GetShardByImei2(string imei2, int shardCount = 10)
    {
        return ComputeShardIndex(imei2, shardCount);
    }
    
    private static int ComputeShardIndex(string input, int shardCount)
    {
        // A non-positive shard count sends everything to shard 0 instead of dividing by zero.
        if (shardCount <= 0) return 0;
        var shardStrategy = new HashShardStrategy();
        // The remainder lies in -(shardCount-1)..shardCount-1, and Math.Abs folds it into
        // 0..shardCount-1. Routing stays stable only as far as HashShardStrategy.GetHashCode
        // returns the same value for the same string.
        return Math.Abs(shardStrategy.GetHashCode(input) % shardCount);
    }
}

public class MemberNumberResult
{
    /// <summary>
    /// 会员号
    /// </summary>
    public string MemberNumber { get; set; } = string.Empty;

    /// <summary>
    /// 分表索引
    /// </summary>
    public int Shard { get; set; }
}
