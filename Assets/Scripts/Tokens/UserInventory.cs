/*
 * A synced record of what a user has bought: ad removal, unlimited coins, all profiles, coin count
 * and picture allowances, along with expiry and next-ad times that are read only. The constructor
 * writes each settable key's current or default value back, so a new record has them all.
 * Refreshing from the server happens only once the record is registered.
 */
using System;
using Parse;

public class UserInventory : SyncObject
{
    public UserInventory()
    {
        AdFree = AdFree;
		ProfilePics = ProfilePics;
        InfiniteCoins = InfiniteCoins;
        AllProfiles = AllProfiles;
        Coins = Coins;
		PicSlots = PicSlots;
    }

	/// <summary>
	/// An unregistered inventory skips the server and runs the callback at once with true as its
	/// flag, so callers still get an answer.
	/// </summary>
	public override void RefreshDataFromServer(Server.NetworkCallback callback)
	{
		if (Registered)
		{
			base.RefreshDataFromServer(callback);
		}
		else if (callback != null)
		{
			callback(this, true);
		}
	}

    public bool AdFree { get { return Get<bool>("AdFree", false); } set { Set("AdFree", value); } }

	public int ProfilePics { get { return Get<int>("ProfilePics", 1); } set { Set("ProfilePics", value); } }

    public bool InfiniteCoins { get { return Get<bool>("InfiniteCoins", false); } set { Set("InfiniteCoins", value); } }

    public bool AllProfiles { get { return Get<bool>("AllProfiles", false); } set { Set("AllProfiles", value); } }

	public int PicSlots { get { return Get<int>("PicSlots", 1); } set { Set("PicSlots", 1); } }

    public int Coins { get { return Get<int>("Coins", 0); } set { Set("Coins", value); } }

    /// <summary>
    /// When no value is stored, both times read as the current moment, converted to local time.
    /// </summary>
    public DateTime InfiniteExpiration { get { return Get<DateTime>("InfiniteExpiration", DateTime.UtcNow).ToLocalTime(); } }

    public DateTime NextAdTime { get { return Get<DateTime>("NextAdTime", DateTime.UtcNow).ToLocalTime(); } }
}
