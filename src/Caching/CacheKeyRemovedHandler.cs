using System;

namespace StackExchange.Redis.Caching;

/// <summary>
/// Raised after a cache entry has been removed from the local cache.
/// </summary>
/// <param name="key">The key that was removed.</param>
/// <param name="reason">The reason the key was removed.</param>
public delegate void CacheKeyRemovedHandler(ReadOnlySpan<byte> key, CacheKeyRemovalReason reason);
