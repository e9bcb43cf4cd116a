using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using RESPite;
using RESPite.Messages;
using StackExchange.Redis.Protocol;

namespace StackExchange.Redis;

/// <summary>
/// The result of a <c>CLUSTER SLOT-STATS SLOTSRANGE</c> query: the statistics, per slot, for the slots asked for.
/// </summary>
/// <remarks>
/// Slot statistics measure the number of keys, CPU used, memory used and network bytes used per slot. Which
/// statistics the server reports is configured server-side.
/// </remarks>
[Experimental("SER012", UrlFormat = "https://docs.example/exp/{0}")]
public sealed partial class ClusterSlotStatsResult
{
    /// <summary>
    /// Slots is stored as given; the handler always passes a list, empty when the server reported
    /// no entries.
    /// </summary>
    internal ClusterSlotStatsResult(IReadOnlyList<ClusterSlotStatsEntry> slots) => Slots = slots;

    /// <summary>
    /// The statistics for each of the slots the server reported.
    /// </summary>
    public IReadOnlyList<ClusterSlotStatsEntry> Slots { get; }

    /// <summary>
    /// A reply with no parsed entries yields an empty list rather than null, so callers never need
    /// a null check on Slots.
    /// </summary>
    private static IReadOnlyList<T> AsReadOnly<T>(List<T>? values) => values is null ? [] : values.AsReadOnly();

    internal sealed class Handler : IRespHandler<ClusterSlotStatsResult?>
    {
        internal static readonly Handler Instance = new();

        public ClusterSlotStatsResult? Parse(ref RespReader reader)
        {
            // A null reply maps to a null result, distinct from an aggregate with no entries,
            // which maps to an empty list.
            if (reader.IsNull) return null;
            if (!reader.IsAggregate) throw new RespException("Unexpected CLUSTER SLOT-STATS reply.");

            List<ClusterSlotStatsEntry>? slots = null;
            var iter = reader.AggregateChildren();
            while (iter.MoveNext())
            {
                // Entries that TryParseEntry rejects are skipped rather than failing the whole
                // reply, so Slots may hold fewer entries than the server sent.
                if (TryParseEntry(ref iter.Value, out var entry))
                {
                    (slots ??= []).Add(entry);
                }
            }
            return new ClusterSlotStatsResult(AsReadOnly(slots));
        }
    }
}

/// <summary>
/// The statistics for a single hash slot in a <see cref="ClusterSlotStatsResult"/>.
/// </summary>
/// <remarks>
/// Slot statistics measure the number of keys, CPU used, memory used and network bytes used per slot. Which
/// statistics the server reports is configured server-side. CPU time has a microsecond granularity.
/// </remarks>
[Experimental("SER012", UrlFormat = "https://docs.example/exp/{0}")]
public sealed class ClusterSlotStatsEntry
{
    // A negative value means the server did not report the CPU time.
    internal long CpuMicroseconds { get; } = -1;

    /// <summary>
    /// Negative memory and network figures become null, meaning not reported; the CPU time stays
    /// raw with -1 as its marker, and CpuTime converts it.
    /// </summary>
    internal ClusterSlotStatsEntry(
        int slot,
        long keyCount,
        long cpuMicroseconds,
        long memoryBytes,
        long networkBytesIn,
        long networkBytesOut,
        IReadOnlyList<KeyValuePair<string, long>> metadata)
    {
        Slot = slot;
        KeyCount = keyCount;
        CpuMicroseconds = cpuMicroseconds;
        MemoryBytes = memoryBytes < 0 ? null : memoryBytes;
        NetworkBytesIn = networkBytesIn < 0 ? null : networkBytesIn;
        NetworkBytesOut = networkBytesOut < 0 ? null : networkBytesOut;
        Metadata = metadata;
    }

    /// <summary>
    /// The cluster slot these statistics are for.
    /// </summary>
    public int Slot { get; }

    /// <summary>
    /// The number of keys held in the slot.
    /// </summary>
    public long KeyCount { get; }

    /// <summary>
    /// The CPU time used by the slot, or <see langword="null"/> when the server did not report it.
    /// </summary>
    public TimeSpan? CpuTime =>
        CpuMicroseconds < 0 ? null : HotKeysResult.NonNegativeMicroseconds(CpuMicroseconds);

    /// <summary>
    /// The memory used by the slot in bytes, or <see langword="null"/> when the server did not report it.
    /// </summary>
    public long? MemoryBytes { get; }

    /// <summary>
    /// The network bytes read for the slot, or <see langword="null"/> when the server did not report them.
    /// </summary>
    public long? NetworkBytesIn { get; }

    /// <summary>
    /// The network bytes written for the slot, or <see langword="null"/> when the server did not report them.
    /// </summary>
    public long? NetworkBytesOut { get; }

    /// <summary>
    /// Any additional statistics the server reported, as name/value pairs.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, long>> Metadata { get; }

    /// <inheritdoc/>
    public override string ToString() => "slot " + Slot + ": " + KeyCount + " keys";
}
