using RESPite.Messages;

namespace StackExchange.Redis.Protocol;

/// <summary>
/// Parses a reply from the server into a result.
/// </summary>
public interface IRespHandler<TResult>
{
    /// <summary>
    /// Reads the reply that <paramref name="reader"/> is positioned on.
    /// </summary>
    TResult Parse(ref RespReader reader);
}
