namespace StackExchange.Redis.Protocol;

/// <summary>
/// Defines a strategy for determining whether a specific result instance should be reused from caching.
/// </summary>
public interface IRespResultReuse<TResult>
{
    /// <summary>
    /// Estimate the size of an existing value; this is used when attempting to limit
    /// the total size of the cached contents.
    /// </summary>
    long SizeOf(in TResult value);

    /// <summary>
    /// This method is used to decide whether an existing result value can be
    /// reused by the cache, and returned for subsequent calls, or whether a
    /// new value should be issued. This is usually through the mutable vs
    /// immutable nature of the underlying value.
    /// </summary>
    bool MayReuse(in TResult value);
}
