/*
 * Checks both kinds of GeoCenter, one built from a member name and one from a GeoPosition. Each
 * exposes only its own half: a member center reports NaN coordinates, and a position center
 * reports a null member. Each formats itself and passes Validate, while a null member is rejected
 * and the default center fails Validate.
 */
using System;
using Xunit;

namespace StackExchange.Redis.Tests;

public class GeoCenterTests
{
    [Fact]
    public void MemberCenterHasNoCoordinates()
    {
        GeoCenter center = "home";

        Assert.Equal("home", center.MemberOrNull.ToString());
        Assert.True(double.IsNaN(center.Longitude));
        Assert.True(double.IsNaN(center.Latitude));
        Assert.Equal("member home", center.ToString());
        center.Validate("center");
    }

    [Fact]
    public void PositionCenterHasNoMember()
    {
        GeoCenter center = new GeoPosition(13, 52);

        Assert.True(center.MemberOrNull.IsNull);
        Assert.Equal(13, center.Longitude);
        Assert.Equal(52, center.Latitude);
        Assert.Equal("13,52", center.ToString());
        center.Validate("center");
    }

    [Fact]
    public void NullMemberThrows()
    {
        Assert.Throws<ArgumentNullException>("member", () => GeoCenter.Member(RedisValue.Null));
        // The string conversion is expected to reject null just as Member does, naming the same
        // parameter.
        Assert.Throws<ArgumentNullException>("member", () => (GeoCenter)(string)null!);
    }

    [Fact]
    public void DefaultCenterFailsValidation()
    {
        var error = Assert.Throws<ArgumentException>(() => default(GeoCenter).Validate("center"));

        Assert.Equal("center", error.ParamName);
    }
}
