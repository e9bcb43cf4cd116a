namespace StackExchange.Redis;

/// <summary>
/// Identifies the well-defined statistics the server reports for each slot of a <c>CLUSTER SLOT-STATS</c> entry.
/// </summary>
internal enum ClusterSlotStatsField
{
    /// <summary>
    /// The zero value is what TryParse reports for any name it does not recognise.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// The number of keys held in the slot.
    /// </summary>
    KeyCount = 1,

    /// <summary>
    /// The CPU time used by the slot, in microseconds.
    /// </summary>
    CpuMicroseconds = 2,

    /// <summary>
    /// The memory used by the slot, in bytes.
    /// </summary>
    MemoryBytes = 3,

    /// <summary>
    /// The network bytes read for the slot.
    /// </summary>
    NetworkBytesIn = 4,

    /// <summary>
    /// The network bytes written for the slot.
    /// </summary>
    NetworkBytesOut = 5,
}
