using System.Diagnostics.CodeAnalysis;

namespace StackExchange.Redis;

/// <summary>
/// Specifies a metric for retrieving cluster slot usage statistics through CLUSTER SLOT-STATS.
/// </summary>
[Experimental("SER012", UrlFormat = "https://docs.example/exp/{0}")]
public enum ClusterSlotStatsMetric
{
    /// <summary>
    /// The number of keys in the slot.
    /// </summary>
    KeyCount,

    /// <summary>
    /// The CPU time consumed by the slot.
    /// </summary>
    CpuTime,

    /// <summary>
    /// The memory bytes used by the slot.
    /// </summary>
    MemoryBytes,

    /// <summary>
    /// The total inbound bytes.
    /// </summary>
    NetworkBytesIn,

    /// <summary>
    /// The total outbound bytes.
    /// </summary>
    NetworkBytesOut,
}
