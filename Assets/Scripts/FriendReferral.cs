/*
 * Server-synced referral record holding an owner reference and a referrer string, which default to
 * an empty reference and an empty string.
 */
using UnityEngine;
using Parse;

public class FriendReferral : SyncObject {
	public FriendReferral( ) { }

	public CloudObjectReference Owner {
		get { return Get<CloudObjectReference>( "Owner", new CloudObjectReference( ) ); }
		set { Set<CloudObjectReference>( "Owner", value ); }
	}

	public string ReferredBy {
		get { return Get<string>( "ReferredBy", string.Empty ); }
		set { Set<string>( "ReferredBy", value ); }
	}
}
