/// <summary>
/// A place picked in a search: its id, name and position.
/// </summary>
public class GPSData
{
    public string ID { get; private set; }
    public string Name { get; private set; }
    public double Latitude { get; private set; }
    public double Longitude { get; private set; }

    public GPSData(string id, string name, double latitude, double longitude)
    {
        ID = id;
        Name = name;
        Latitude = latitude;
        Longitude = longitude;
    }

    public CloudGeoPoint AsGeoPoint
    {
        get { return new CloudGeoPoint(Latitude, Longitude); }
    }
}
