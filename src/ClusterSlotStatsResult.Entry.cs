using System.Collections.Generic;
using RESPite.Messages;

namespace StackExchange.Redis;

public sealed partial class ClusterSlotStatsResult
{
    /// <summary>
    /// Reads one entry: an aggregate of the slot number, then the statistics as name/value pairs (a flat array in
    /// RESP2, a map in RESP3). False for an entry of any other shape.
    /// </summary>
    private static bool TryParseEntry(ref RespReader reader, out ClusterSlotStatsEntry entry)
    {
        entry = null!;
        if (!reader.IsAggregate) return false;
        var parts = reader.AggregateChildren();
        if (!parts.MoveNext() || !parts.Value.TryReadInt64(out var slot)) return false;
        if (!parts.MoveNext() || !parts.Value.IsAggregate) return false;

        // Statistics the server did not report stay -1, which the entry turns into null; the key count defaults to 0.
        long keyCount = 0, cpuMicroseconds = -1, memoryBytes = -1, networkBytesIn = -1, networkBytesOut = -1;
        List<KeyValuePair<string, long>>? metadata = null;
        var stats = parts.Value.AggregateChildren();
        while (stats.MoveNext())
        {
            var name = stats.Value;
            if (!name.IsScalar || !stats.MoveNext() || !stats.Value.TryReadInt64(out var value)) return false;
            ClusterSlotStatsFieldMetadata.TryParse(name.ScalarSpan(), out var field);
            switch (field)
            {
                case ClusterSlotStatsField.KeyCount: keyCount = value; break;
                case ClusterSlotStatsField.CpuMicroseconds: cpuMicroseconds = value; break;
                case ClusterSlotStatsField.MemoryBytes: memoryBytes = value; break;
                case ClusterSlotStatsField.NetworkBytesIn: networkBytesIn = value; break;
                case ClusterSlotStatsField.NetworkBytesOut: networkBytesOut = value; break;
                default: (metadata ??= []).Add(new(name.ReadString(), value)); break;
            }
        }

        entry = new ClusterSlotStatsEntry((int)slot, keyCount, cpuMicroseconds, memoryBytes, networkBytesIn, networkBytesOut, AsReadOnly(metadata));
        return true;
    }
}
