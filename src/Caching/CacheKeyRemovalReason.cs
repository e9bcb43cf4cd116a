namespace StackExchange.Redis.Caching;

/// <summary>
/// The reason a key was removed from the local cache.
/// </summary>
public enum CacheKeyRemovalReason
{
    /// <summary>
    /// Another client invalidated the key (delivered via push registration).
    /// </summary>
    Invalidated = 0,

    /// <summary>
    /// This client wrote or removed the key.
    /// </summary>
    LocalWrite = 1,

    /// <summary>
    /// The cache replaced an existing entry with a newer value.
    /// </summary>
    Replaced = 2,

    /// <summary>
    /// The local TTL elapsed.
    /// </summary>
    Expired = 3,

    /// <summary>
    /// The cache size budget forced removal of the key.
    /// </summary>
    Evicted = 4,

    /// <summary>
    /// All cached keys were removed.
    /// </summary>
    Flushed = 5,
}
