namespace StackExchange.Redis;

/// <summary>
/// Describes which members of a sorted set to select, and how to order them.
/// </summary>
public readonly struct SortedSetRange
{
    // The stop rank is stored complemented, so that a default instance selects every member (ranks 0 to -1).

    private readonly RangeAxis _axis;
    /// <summary>
    /// The exclusion applies only to score and value ranges; ByRank always sets None.
    /// </summary>
    private readonly Exclude _exclude;
    private readonly long _rankStart;
    /// <summary>
    /// Holds ~stop, so the zero of a default instance reads back as RankStop -1; ~(-1) is 0, and
    /// ~199 is -200.
    /// </summary>
    private readonly long _rankStopComplement;
    private readonly double _scoreMin, _scoreMax;
    private readonly RedisValue _valueMin, _valueMax;

    private SortedSetRange(
        RangeAxis axis,
        Exclude exclude,
        long rankStart,
        long rankStop,
        double scoreMin,
        double scoreMax,
        RedisValue valueMin,
        RedisValue valueMax)
    {
        _axis = axis;
        _exclude = exclude;
        _rankStart = rankStart;
        _rankStopComplement = ~rankStop;
        _scoreMin = scoreMin;
        _scoreMax = scoreMax;
        _valueMin = valueMin;
        _valueMax = valueMax;
    }

    internal RangeAxis Axis => _axis;

    internal Exclude Exclude => _exclude;

    internal long RankStart => _rankStart;

    /// <summary>
    /// The complement is undone here, so the default instance gives 0 to -1, every member.
    /// </summary>
    internal long RankStop => ~_rankStopComplement;

    /// <summary>
    /// Rank and value ranges report an unbounded score range, whatever the stored fields hold.
    /// </summary>
    internal double ScoreMin => _axis == RangeAxis.Score ? _scoreMin : double.NegativeInfinity;

    internal double ScoreMax => _axis == RangeAxis.Score ? _scoreMax : double.PositiveInfinity;

    /// <summary>
    /// Null for rank and score ranges; for a value range a null bound is unbounded.
    /// </summary>
    internal RedisValue ValueMin => _valueMin;

    internal RedisValue ValueMax => _valueMax;

    /// <summary>
    /// Selects members by their position in the set, from <paramref name="start"/> to <paramref name="stop"/>.
    /// </summary>
    /// <param name="start">The first rank to select, counted from zero. Negative values count back from the end:
    /// <c>-1</c> is the last member, <c>-25</c> the 25th last.</param>
    /// <param name="stop">The last rank to select, inclusive. Negative values are as described for <paramref name="start"/>.</param>
    /// <example><code language="C#">
    /// SortedSetRange.ByRank(0)        // every member
    /// SortedSetRange.ByRank(0, -1)    // the same, with the stop rank counted from the end
    /// SortedSetRange.ByRank(100, 199) // the members ranked 100 to 199
    /// SortedSetRange.ByRank(-1)       // the last member
    /// SortedSetRange.ByRank(-10, -1)  // the last ten members
    /// </code>
    /// </example>
    public static SortedSetRange ByRank(long start = 0, long stop = -1) => new(
        RangeAxis.Rank,
        Exclude.None,
        start,
        stop,
        0,
        0,
        default,
        default);

    /// <summary>
    /// Selects members whose scores fall within the range.
    /// </summary>
    /// <param name="min">The lowest score to select.</param>
    /// <param name="max">The highest score to select.</param>
    /// <param name="exclude">Which of the two bounds are *excluded* from the selection.</param>
    public static SortedSetRange ByScore(double min = double.NegativeInfinity, double max = double.PositiveInfinity, Exclude exclude = Exclude.None)
        => new(RangeAxis.Score, exclude, 0, 0, min, max, default, default);

    /// <summary>
    /// Selects members whose values fall within the range, ordered by value rather than score.
    /// </summary>
    /// <param name="min">The lowest value to select. A <see cref="RedisValue.Null">null</see> value is unbounded.</param>
    /// <param name="max">The highest value to select. A <see cref="RedisValue.Null">null</see> value is unbounded.</param>
    /// <param name="exclude">Which of the two bounds are *excluded* from the selection.</param>
    public static SortedSetRange ByValue(RedisValue min = default, RedisValue max = default, Exclude exclude = Exclude.None)
        => new(RangeAxis.Value, exclude, 0, 0, 0, 0, min, max);

    /// <inheritdoc/>
    public override string ToString() => _axis switch
    {
        RangeAxis.Score => "scores " + _scoreMin + ".." + _scoreMax + " (" + _exclude + ")",
        RangeAxis.Value => "values " + _valueMin + ".." + _valueMax + " (" + _exclude + ")",
        _ => "ranks " + RankStart + ".." + RankStop,
    };

    /// <summary>
    /// Rank is the zero value, so a default SortedSetRange is a rank range over the whole set.
    /// </summary>
    internal enum RangeAxis : byte
    {
        Rank,
        Score,
        Value,
    }
}
