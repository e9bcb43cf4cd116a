/*
 * Feeds hand-built RESP replies through the CLUSTER SLOT-STATS handler and checks the parsed
 * slots. The cases cover the RESP2 flat-array and RESP3 map forms, absent statistics, null and
 * empty replies, a non-aggregate reply, entries of the wrong shape, and the mapping of statistic
 * names to fields. Parse builds a RespReader over the ASCII bytes and hands it to the shared
 * handler instance, so framing errors surface as RespException before the handler runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RESPite;
using RESPite.Messages;
using Xunit;

namespace StackExchange.Redis.Tests;

public class ClusterSlotStatsResultTests
{
    /// <summary>
    /// The statistics of slot 100 as six name/value pairs, which is twelve elements. The same bytes
    /// serve as a RESP2 *12 array and a RESP3 %6 map, because a map header counts pairs. The name
    /// evictions is not a known field, so it lands in Metadata.
    /// </summary>
    private const string FullEntryStats =
        "$9\r\nkey-count\r\n:3\r\n$8\r\ncpu-usec\r\n:1500\r\n$12\r\nmemory-bytes\r\n:2048\r\n"
        + "$16\r\nnetwork-bytes-in\r\n:10\r\n$17\r\nnetwork-bytes-out\r\n:20\r\n$9\r\nevictions\r\n:7\r\n";

    private static ClusterSlotStatsResult? Parse(string reply)
    {
        var reader = new RespReader(Encoding.ASCII.GetBytes(reply));
        return ClusterSlotStatsResult.Handler.Instance.Parse(ref reader);
    }

    private static void AssertFullEntry(ClusterSlotStatsEntry entry)
    {
        Assert.Equal(100, entry.Slot);
        Assert.Equal(3, entry.KeyCount);
        // cpu-usec is in microseconds, so 1500 gives 1.5 ms.
        Assert.Equal(TimeSpan.FromMilliseconds(1.5), entry.CpuTime);
        Assert.Equal(2048, entry.MemoryBytes);
        Assert.Equal(10, entry.NetworkBytesIn);
        Assert.Equal(20, entry.NetworkBytesOut);
        Assert.Equal([new KeyValuePair<string, long>("evictions", 7)], entry.Metadata);
    }

    [Fact]
    public void ReadsEverySlotOfAResp2Reply()
    {
        // Slot 101 reports only key-count, with the name as a simple string, so its other
        // statistics are expected to come back null.
        var result = Parse("*2\r\n*2\r\n:100\r\n*12\r\n" + FullEntryStats + "*2\r\n:101\r\n*2\r\n+key-count\r\n:5\r\n");

        Assert.NotNull(result);
        Assert.Equal(2, result.Slots.Count);
        AssertFullEntry(result.Slots[0]);
        var partial = result.Slots[1];
        Assert.Equal(101, partial.Slot);
        Assert.Equal(5, partial.KeyCount);
        Assert.Null(partial.CpuTime);
        Assert.Null(partial.MemoryBytes);
        Assert.Null(partial.NetworkBytesIn);
        Assert.Null(partial.NetworkBytesOut);
        Assert.Empty(partial.Metadata);
    }

    [Fact]
    public void ReadsTheResp3MapForm()
    {
        var result = Parse("*1\r\n*2\r\n:100\r\n%6\r\n" + FullEntryStats);

        AssertFullEntry(Assert.Single(result!.Slots));
    }

    [Fact]
    public void UnreportedKeyCountIsZero()
    {
        var entry = Assert.Single(Parse("*1\r\n*2\r\n:7\r\n*0\r\n")!.Slots);

        Assert.Equal(0, entry.KeyCount);
        Assert.Null(entry.CpuTime);
    }

    [Fact]
    public void NullReplyGivesNullResult() => Assert.Null(Parse("*-1\r\n"));

    [Fact]
    public void EmptyReplyGivesNoSlots() => Assert.Empty(Parse("*0\r\n")!.Slots);

    [Fact]
    public void NonAggregateReplyThrows() => Assert.Throws<RespException>(() => Parse("-ERR unknown command\r\n"));

    [Fact]
    public void MalformedEntriesAreSkipped()
    {
        // Only the sixth entry, slot 5, is well formed. The other five are expected to be dropped
        // rather than to fail the whole reply.
        var result = Parse("*6\r\n"
            + ":1\r\n" // not an aggregate
            + "*2\r\n+x\r\n*0\r\n" // no integer slot
            + "*2\r\n:2\r\n*2\r\n+key-count\r\n+many\r\n" // a value that is not an integer
            + "*2\r\n:3\r\n*1\r\n+key-count\r\n" // a name without a value
            + "*1\r\n:4\r\n" // no statistics
            + "*2\r\n:5\r\n*2\r\n+key-count\r\n:1\r\n");

        var entry = Assert.Single(result!.Slots);
        Assert.Equal(5, entry.Slot);
    }

    [Theory]
    [InlineData("key-count", "KeyCount")]
    [InlineData("cpu-usec", "CpuMicroseconds")]
    [InlineData("memory-bytes", "MemoryBytes")]
    [InlineData("network-bytes-in", "NetworkBytesIn")]
    [InlineData("network-bytes-out", "NetworkBytesOut")]
    [InlineData("KEY-COUNT", "Unknown")]
    [InlineData("network-bytes-up", "Unknown")]
    public void ParsesFieldNames(string name, string expected)
    {
        // Matching is case-sensitive, so KEY-COUNT is not recognized, and a failed TryParse is
        // expected to leave the field as Unknown.
        Assert.Equal(expected != "Unknown", ClusterSlotStatsFieldMetadata.TryParse(Encoding.ASCII.GetBytes(name), out var field));
        Assert.Equal(expected, field.ToString());
    }
}
