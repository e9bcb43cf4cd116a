/*
 * Maps a raw-byte CLUSTER SLOT-STATS statistic name to its ClusterSlotStatsField, reporting
 * whether it was recognized.
 */
using System;
using RESPite;

namespace StackExchange.Redis;

internal static class ClusterSlotStatsFieldMetadata
{
    internal static bool TryParse(ReadOnlySpan<byte> value, out ClusterSlotStatsField field)
    {
        // The length picks the single candidate to compare, e.g. a 9-byte value is checked only
        // against "key-count"; anything else gives Unknown.
        field = value.Length switch
        {
            8 when AsciiHash.SequenceEqualsCS(value, "cpu-usec"u8) => ClusterSlotStatsField.CpuMicroseconds,
            9 when AsciiHash.SequenceEqualsCS(value, "key-count"u8) => ClusterSlotStatsField.KeyCount,
            12 when AsciiHash.SequenceEqualsCS(value, "memory-bytes"u8) => ClusterSlotStatsField.MemoryBytes,
            16 when AsciiHash.SequenceEqualsCS(value, "network-bytes-in"u8) => ClusterSlotStatsField.NetworkBytesIn,
            17 when AsciiHash.SequenceEqualsCS(value, "network-bytes-out"u8) => ClusterSlotStatsField.NetworkBytesOut,
            _ => ClusterSlotStatsField.Unknown,
        };
        // A false result always comes with field set to Unknown.
        return field != ClusterSlotStatsField.Unknown;
    }
}
