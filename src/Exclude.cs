using System;

namespace StackExchange.Redis;

/// <summary>
/// Which bounds of a score or value range are excluded from the selection.
/// </summary>
[Flags]
public enum Exclude
{
    /// <summary>
    /// Both bounds are included.
    /// </summary>
    None = 0,

    /// <summary>
    /// The lower bound is excluded.
    /// </summary>
    Start = 1,

    /// <summary>
    /// The upper bound is excluded.
    /// </summary>
    Stop = 2,

    /// <summary>
    /// Both bounds are excluded.
    /// </summary>
    Both = Start | Stop,
}
