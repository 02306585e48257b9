/*
 * A synced receipt for spending tokens on an item, holding the item key, the cost and an optional
 * chat group. When its registration finishes, a failure is logged, and a success raises a static
 * event that every listener receives whichever receipt it was.
 */
using System;
using Parse;

public class TokenReceipt : SyncObject
{
		public static event EventHandler OnPurchaseComplete;
	
		public CloudObjectReference Owner { get { return Get<CloudObjectReference>("Owner", new CloudObjectReference()); } set { Set("Owner", value); } }

		public string Item { get { return Get<string>("Item", string.Empty); } set { this.Set<string>("Item", value);} }
	
		public int TokenCost { get { return Get<int>("TokenCost", 0); } set { this.Set<int>("TokenCost", value);} }

		public CloudObjectReference SavedGroup { get { return Get<CloudObjectReference>("SavedGroup", new CloudObjectReference()); } set { this.Set<CloudObjectReference>("SavedGroup", value);} }

		public override void NotifyRegistrationComplete(SyncObject obj, bool failed)
		{
				// The base class runs first, so its handling of the result is finished before
				// listeners are told.
				base.NotifyRegistrationComplete(obj, failed);

				if (failed)
				{
						UnityEngine.Debug.LogError("Token Purchase failed!");
				}
				else
				{
						if (OnPurchaseComplete != null)
						{
								OnPurchaseComplete(this, EventArgs.Empty);
						}
				}
		}
}
