namespace StackExchange.Redis.Caching;

/// <summary>
/// Specifies the cache storage on which an operation should be performed or evaluated.
/// </summary>
public enum CacheStorage
{
    /// <summary>
    /// The client-side local cache.
    /// </summary>
    Local = 0,

    /// <summary>
    /// Everywhere; this includes local and external, including the source of record (Redis).
    /// </summary>
    External = 1,
}
