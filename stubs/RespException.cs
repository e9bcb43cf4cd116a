// Stand-in for the RESP reader library's RespException.
using System;

namespace RESPite;

/// <summary>
/// A reply that is truncated, malformed, or not of the shape that its parser expects.
/// </summary>
public class RespException : Exception
{
    /// <summary>
    /// Creates the exception with a message that says what was wrong with the reply.
    /// </summary>
    public RespException(string message) : base(message)
    {
    }
}
