using System;

namespace StackExchange.Redis;

/// <summary>
/// The center of a geo-spatial search: either the position of a member of the set, or an arbitrary longitude and
/// latitude.
/// </summary>
/// <remarks>
/// The implicit conversions accept a member's name directly, so the two forms are interchangeable wherever a
/// <see cref="GeoCenter"/> is required.
/// </remarks>
public readonly struct GeoCenter
{
    /// <summary>
    /// The default instance has None here, which Validate rejects, so an uninitialised center
    /// cannot reach the server.
    /// </summary>
    private readonly CenterKind _kind;
    private readonly RedisValue _member;
    private readonly double _longitude, _latitude;

    /// <summary>
    /// Only one form is populated: a member center carries NaN coordinates, and a position center
    /// carries a null member.
    /// </summary>
    private GeoCenter(CenterKind kind, in RedisValue member, double longitude, double latitude)
    {
        _kind = kind;
        _member = member;
        _longitude = longitude;
        _latitude = latitude;
    }

    /// <summary>
    /// Centers a search on a member of the set.
    /// </summary>
    /// <param name="member">The name the server resolves against the set.</param>
    public static GeoCenter Member(RedisValue member) =>
        member.IsNull ? throw new ArgumentNullException(nameof(member)) : new(CenterKind.Member, member, double.NaN, double.NaN);

    /// <summary>
    /// Centers a search on an arbitrary longitude and latitude.
    /// </summary>
    /// <param name="longitude">Must be within the specific range that Earth supports (EPSG:3857 "Pseudo-Mercator")</param>
    /// <param name="latitude">Must be within the specific range that Earth supports (EPSG:3857 "Pseudo-Mercator")</param>
    public static GeoCenter Position(double longitude, double latitude) => new(CenterKind.Position, RedisValue.Null, longitude, latitude);

    /// <inheritdoc cref="Member(RedisValue)"/>
    public static implicit operator GeoCenter(RedisValue member) => Member(member);

    /// <inheritdoc cref="Member(RedisValue)"/>
    public static implicit operator GeoCenter(string member) => Member(member);

    /// <inheritdoc cref="Position(double,double)"/>
    public static implicit operator GeoCenter(GeoPosition position) => Position(position.Longitude, position.Latitude);

    /// <summary>
    /// Gives null for a position center, so the caller can tell the two forms apart without seeing
    /// the kind.
    /// </summary>
    internal RedisValue MemberOrNull => _kind == CenterKind.Member ? _member : RedisValue.Null;

    /// <summary>
    /// Gives NaN for a member center, whatever was stored in the field.
    /// </summary>
    internal double Longitude => _kind == CenterKind.Position ? _longitude : double.NaN;

    internal double Latitude => _kind == CenterKind.Position ? _latitude : double.NaN;

    /// <summary>
    /// Rejects only the default instance; coordinate ranges are not checked here and are left to
    /// the server.
    /// </summary>
    internal void Validate(string paramName)
    {
        if (_kind == CenterKind.None) throw new ArgumentException("A search center is required: a member of the set, or a longitude/latitude position.", paramName);
    }

    /// <inheritdoc/>
    public override string ToString() => _kind switch
    {
        CenterKind.Member => "member " + _member,
        CenterKind.Position => _longitude + "," + _latitude,
        _ => "(none)", // The default instance, which is never a valid center.
    };

    private enum CenterKind : byte
    {
        None,
        Member,
        Position,
    }
}
