namespace StackExchange.Redis;

/// <summary>
/// A value sent to or read from the server; the default instance is null.
/// </summary>
public readonly struct RedisValue
{
    private readonly string? _value;

    private RedisValue(string? value) => _value = value;

    /// <summary>
    /// The null value.
    /// </summary>
    public static RedisValue Null => default;

    /// <summary>
    /// True for the null value.
    /// </summary>
    public bool IsNull => _value is null;

    /// <summary>
    /// A null string gives the null value.
    /// </summary>
    public static implicit operator RedisValue(string? value) => new(value);

    /// <inheritdoc/>
    public override string ToString() => _value ?? "";
}
