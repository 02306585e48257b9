using UnityEngine;

/// <summary>
/// The record of a device that uses the app without an account.
/// </summary>
public class AnonUser : SyncObject
{
    public void Init()
    {
        // Writing each property back to itself stores its default in SyncData, so every field
        // exists on the first save; for example, LoginCount is stored as 1.
        LoginCount = LoginCount;
        Location = Location;
        AreaLocked = AreaLocked;
        UsersLeft = UsersLeft;
        ConvertedToUser = ConvertedToUser;
        Set("Device", Application.platform.ToString());
    }

    public int LoginCount { get { return Get<int>("LoginCount", 1); } set { Set("LoginCount", value); } }

    public CloudGeoPoint Location { get { return Get<CloudGeoPoint>("Location", new CloudGeoPoint()); } set { Set("Location", value); } }

    public bool AreaLocked { get { return Get<bool>("AreaLocked", false); } set { Set("AreaLocked", value); } }

    public int UsersLeft { get { return Get<int>("UsersLeft", 0); } set { Set("UsersLeft", value); } }

    public bool ConvertedToUser { get { return Get<bool>("ConvertedToUser", false); } set { Set("ConvertedToUser", value); } }
}
