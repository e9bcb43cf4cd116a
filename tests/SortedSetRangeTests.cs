/*
 * Checks the factories of SortedSetRange and its default instance. Each range is expected to keep
 * the bounds of its own axis and the chosen Exclude flags. Ranges selected by rank or by value
 * leave the score bounds unbounded, and each range formats itself as shown.
 */
using Xunit;

namespace StackExchange.Redis.Tests;

public class SortedSetRangeTests
{
    [Fact]
    public void DefaultSelectsEveryRank()
    {
        // The default value, made without any factory, selects ranks 0 to -1, which is the whole
        // set when -1 counts as the last rank.
        SortedSetRange range = default;

        Assert.Equal(SortedSetRange.RangeAxis.Rank, range.Axis);
        Assert.Equal(0, range.RankStart);
        Assert.Equal(-1, range.RankStop);
        Assert.Equal("ranks 0..-1", range.ToString());
    }

    [Fact]
    public void ByRankKeepsItsRanksAndAnUnboundedScore()
    {
        var range = SortedSetRange.ByRank(100, 199);

        Assert.Equal(SortedSetRange.RangeAxis.Rank, range.Axis);
        Assert.Equal(Exclude.None, range.Exclude);
        Assert.Equal(100, range.RankStart);
        Assert.Equal(199, range.RankStop);
        Assert.Equal(double.NegativeInfinity, range.ScoreMin);
        Assert.Equal(double.PositiveInfinity, range.ScoreMax);
        Assert.True(range.ValueMin.IsNull);
        Assert.Equal("ranks 100..199", range.ToString());
    }

    [Fact]
    public void ByScoreKeepsItsBoundsAndExclusion()
    {
        var range = SortedSetRange.ByScore(1, 5, Exclude.Start);

        Assert.Equal(SortedSetRange.RangeAxis.Score, range.Axis);
        Assert.Equal(Exclude.Start, range.Exclude);
        Assert.Equal(1, range.ScoreMin);
        Assert.Equal(5, range.ScoreMax);
        Assert.Equal("scores 1..5 (Start)", range.ToString());
    }

    [Fact]
    public void ByValueKeepsItsBoundsAndAnUnboundedScore()
    {
        // A default RedisValue is null, so the upper value bound is open, and ToString prints
        // nothing after the two dots.
        var range = SortedSetRange.ByValue("a", default, Exclude.Both);

        Assert.Equal(SortedSetRange.RangeAxis.Value, range.Axis);
        Assert.Equal(Exclude.Both, range.Exclude);
        Assert.Equal("a", range.ValueMin.ToString());
        Assert.True(range.ValueMax.IsNull);
        Assert.Equal(double.NegativeInfinity, range.ScoreMin);
        Assert.Equal(double.PositiveInfinity, range.ScoreMax);
        Assert.Equal("values a.. (Both)", range.ToString());
    }
}
