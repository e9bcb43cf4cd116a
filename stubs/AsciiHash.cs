// Stand-in for the RESP reader library's AsciiHash: only the comparison that the library calls.
using System;

namespace RESPite;

/// <summary>
/// Compares ASCII names held as bytes.
/// </summary>
public static class AsciiHash
{
    /// <summary>
    /// Case-sensitive equality of two byte sequences.
    /// </summary>
    public static bool SequenceEqualsCS(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second) => first.SequenceEqual(second);
}
