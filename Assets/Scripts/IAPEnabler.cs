/*
 * Each frame, shows or hides Target according to the user's purchases or verification. Each Test
 * flag switches a check on, and its Enabled flag picks whether Target shows when the condition is
 * true or when it is false. Nothing happens until user data exists.
 */
using UnityEngine;

public class IAPEnabler : MonoBehaviour {
	public bool			TestAdFree = false;
	public bool 		TestInfinity = false;
	public bool			TestVerified = false;
	public bool			EnabledWhenAdFree;
	public bool 		EnabledWhenInfinity;
	public bool			EnableWhenVerified;
	public GameObject	Target;

	// Use this for initialization
	void Start( ) 
	{
		if ( Target == null )
			Target = this.gameObject;
	}
	
	// Update is called once per frame
	void Update( ) 
	{
		if ( User.Instance.UserData == null )
			return;

		// Checks run in order and each can set Target, so with several enabled the last one wins.
		// For example, with TestAdFree on and EnabledWhenAdFree off, an ad-free user's Target
		// hides. activeSelf is compared first, so SetActive runs only on a change.
		if ( TestAdFree && User.Instance.UserData.IAP != null ) {
			bool enable = User.Instance.UserData.IAP.AdFree;
			if ( EnabledWhenAdFree ) {
				if ( Target.activeSelf != enable )
					Target.SetActive( enable );
			} else {
				if ( Target.activeSelf == enable )
					Target.SetActive( !enable );
			}
		}

		if ( TestInfinity && User.Instance.UserData.IAP != null ) {
			bool enable = User.Instance.UserData.IAP.InfiniteCoins;
			if ( EnabledWhenInfinity ) {
				if ( Target.activeSelf != enable )
					Target.SetActive( enable );
			} else {
				if ( Target.activeSelf == enable )
					Target.SetActive( !enable );
			}		
		}

		if ( TestVerified ) {
			if ( EnableWhenVerified ) {
				if ( Target.activeSelf != User.Instance.Verified )
					Target.SetActive( User.Instance.Verified );
			} else {
				if ( Target.activeSelf == User.Instance.Verified )
					Target.SetActive( !User.Instance.Verified );
			}
		}
	}
}
