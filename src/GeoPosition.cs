namespace StackExchange.Redis;

/// <summary>
/// A longitude and latitude on Earth.
/// </summary>
public readonly struct GeoPosition
{
    /// <summary>
    /// Creates a position from its longitude and latitude, in degrees.
    /// </summary>
    public GeoPosition(double longitude, double latitude)
    {
        Longitude = longitude;
        Latitude = latitude;
    }

    /// <summary>
    /// The longitude, in degrees.
    /// </summary>
    public double Longitude { get; }

    /// <summary>
    /// The latitude, in degrees.
    /// </summary>
    public double Latitude { get; }
}
