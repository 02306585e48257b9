/*
 * Server-synced location record. The constructor stores the default point through the setter and
 * marks the presence as current.
 */
using UnityEngine;
using Parse;

public class GeoPresence : SyncObject {
	public GeoPresence( ) 
	{
		Location = Location;
		Current = true;
	}

	public CloudGeoPoint Location {
		get { return Get<CloudGeoPoint>( "Location", new CloudGeoPoint( ) ); }
		set { Set<CloudGeoPoint>( "Location", value ); }
	}

	public bool Current {
		get { return Get<bool>( "Current", false ); }
		set { Set<bool>( "Current", value ); }
	}
}
