/*
 * Server-synced record holding one Reason string, empty when unset.
 */
using UnityEngine;
using Parse;

public class DeleteRequest : SyncObject {
	public DeleteRequest( ) { }

	public string Reason {
		get { return Get<string>( "Reason", string.Empty ); }
		set { Set<string>( "Reason", value ); }
	}
}
