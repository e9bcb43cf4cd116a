// Plays the connection's part: reads one CLUSTER SLOT-STATS reply from standard input and prints what it holds.
using System;
using System.IO;
using RESPite;
using RESPite.Messages;
using StackExchange.Redis;

// The whole of standard input is buffered first because RespReader measures the complete element
// when it is made, so a reply cut short throws RespException at that point.
using var input = new MemoryStream();
Console.OpenStandardInput().CopyTo(input);
try
{
    var reader = new RespReader(input.ToArray());
    var result = ClusterSlotStatsResult.Handler.Instance.Parse(ref reader);
    if (result is null) Console.WriteLine("null reply");
    // A null result prints its line and then loops over an empty collection, so the loop needs no
    // separate branch.
    foreach (var slot in result?.Slots ?? [])
    {
        // Statistics the server did not report print as a dash.
        Console.WriteLine($"{slot}, cpu {slot.CpuTime?.ToString() ?? "-"}, memory {slot.MemoryBytes?.ToString() ?? "-"}, "
            + $"in {slot.NetworkBytesIn?.ToString() ?? "-"}, out {slot.NetworkBytesOut?.ToString() ?? "-"}");
        foreach (var (name, value) in slot.Metadata) Console.WriteLine($"  {name} = {value}");
    }
}
catch (RespException ex)
{
    Console.Error.WriteLine("bad reply: " + ex.Message);
    return 1;
}

Console.WriteLine(SortedSetRange.ByRank(0, 9));
Console.WriteLine(SortedSetRange.ByScore(1, 5, Exclude.Stop));
Console.WriteLine(SortedSetRange.ByValue("a", "m"));
Console.WriteLine((GeoCenter)"home");
Console.WriteLine((GeoCenter)new GeoPosition(13.4, 52.5));
return 0;
