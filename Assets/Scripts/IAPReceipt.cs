/*
 * Server-synced purchase receipt. The constructor writes each listed field through its own setter
 * so that defaults are stored, sets Owner to the user's private data and records the platform.
 */
using UnityEngine;
using Parse;

public class IAPReceipt : SyncObject {
	public IAPReceipt( ) 
	{
		SKU = SKU;
		Reciept = Reciept;
		TransactionID = TransactionID;
		Cost = Cost;
		Owner = new CloudObjectReference( User.Instance.PrivateData );
		// Any platform other than Android, the editor included, is recorded as ios.
		Platform = ( Application.platform == RuntimePlatform.Android ? "android" : "ios" );
	}
	
	public CloudObjectReference Owner {
		get { return Get<CloudObjectReference>( "Owner", new CloudObjectReference( ) ); }
		set { Set<CloudObjectReference>( "Owner", value ); }
	}

	public string SKU {
		get { return Get<string>( "SKU", string.Empty ); }
		set { Set<string>( "SKU", value ); }
	}

	public string Reciept {
		get { return Get<string>( "Reciept", string.Empty ); }
		set { Set<string>( "Reciept", value ); }
	}

	public string TransactionID {
		get { return Get<string>( "TransactionID", string.Empty ); }
		set { Set<string>( "TransactionID", value ); }
	}

	public string Platform {
		get { return Get<string>( "Platform", string.Empty ); }
		set { Set<string>( "Platform", value ); }
	}

	public float Cost {
		get { return Get<float>( "Cost", 0.0f ); }
		set { Set<float>( "Cost", value ); }
	}

	public string CurrencyCode {
		get { return Get<string>( "CurrencyCode", string.Empty ); }
		set { Set<string>( "CurrencyCode", value ); }
	}

	/// <summary>
	/// Once the server registers the receipt without failure, StoreManager is told it was accepted.
	/// A failed registration reports nothing to it.
	/// </summary>
	public override void NotifyRegistrationComplete (SyncObject obj, bool failed)
	{
		base.NotifyRegistrationComplete (obj, failed);
		if ( !failed )
			StoreManager.Instance.ReceiptAccepted( this );

	}
}
