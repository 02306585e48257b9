/// <summary>
/// A synced record of one user reporting another, stored under the keys "Reporter" and
/// "OffendingUser". The card constructor sets the reporter from the current user's profile.
/// </summary>
public class ReportedUserPacket : SyncObject {
	
	public ReportedUserPacket() 
	{
		Reporter = Reporter;
		OffendingUser = OffendingUser;
	}
	
	public ReportedUserPacket(DIVRCard user) 
	{
		Reporter = new CloudObjectReference(User.Instance.Profile);
		OffendingUser = new CloudObjectReference(user);
	}
	
	public CloudObjectReference Reporter 
	{
		get 
		{
			return (CloudObjectReference)Get("Reporter", new CloudObjectReference());
		}
	
		set 
		{
			Set ("Reporter", value);
		}
	}
	
	public CloudObjectReference OffendingUser 
	{
		get 
		{
			return (CloudObjectReference)Get("OffendingUser", new CloudObjectReference());
		}
		set 
		{
			Set ("OffendingUser", value);
		}
	}
}
