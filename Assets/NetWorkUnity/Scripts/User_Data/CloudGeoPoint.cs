using UnityEngine;
using Parse;

/// <summary>
/// Latitude and longitude with no Unity or Parse type attached, convertible to and from both.
/// </summary>
public class CloudGeoPoint
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }

    /// <summary>
    /// Gives 0, 0. AnonUser uses this as its Location default.
    /// </summary>
    public CloudGeoPoint()
    {
    }

    public CloudGeoPoint(double latitude, double longitude)
    {
        Latitude = latitude;
        Longitude = longitude;
    }

    public static CloudGeoPoint FromLocationInfo(LocationInfo info)
    {
        return new CloudGeoPoint(info.latitude, info.longitude);
    }

    public static CloudGeoPoint FromParseGeoPoint(ParseGeoPoint point)
    {
        return new CloudGeoPoint(point.Latitude, point.Longitude);
    }

    public ParseGeoPoint ToParse()
    {
        return new ParseGeoPoint(Latitude, Longitude);
    }
}
