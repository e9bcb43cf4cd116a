using System;

namespace StackExchange.Redis;

/// <summary>
/// Holds the time conversion that the statistics results share.
/// </summary>
internal static class HotKeysResult
{
    /// <summary>
    /// Converts microseconds to a time span; a negative count gives zero.
    /// </summary>
    internal static TimeSpan NonNegativeMicroseconds(long microseconds) => TimeSpan.FromMicroseconds(Math.Max(microseconds, 0));
}
