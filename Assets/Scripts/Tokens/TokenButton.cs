/*
 * A button that spends in-game tokens on one item, identified by ItemID. The price shown and
 * charged comes from the remote Parse config under that same key when present, else from
 * TokenCost. If the user has unlimited or enough coins, a TokenReceipt is registered and
 * OnPurchaseFinished reports the outcome; otherwise a dialog offers to open the purchase window.
 */
using UnityEngine;
using System;
using Parse;
using UnityEngine.UI;

public class TokenButton : MonoBehaviour
{
	public event EventHandler OnPurchaseFinished;

	public ChatGroup SavedGroup { get; set; }

	public Text NumberText;
	public int TokenCost = 1;
	public string ItemID = string.Empty;

	void Start()
	{
		var cost = TokenCost;
		// TryGetValue overwrites cost even when the key is missing, so TokenCost changes only on
		// success.
		if (ParseConfig.CurrentConfig.TryGetValue(ItemID, out cost))
		{
			TokenCost = cost;
		}

		NumberText.text = TokenCost.ToString();
	}

	public void UseTokenClicked()
	{
		Analytics.Track("TokenButton", "ID", ItemID);
		var cost = TokenCost;
		// The config is read again on click, so the charge matches the newest remote value rather
		// than the one shown at Start.
		if (ParseConfig.CurrentConfig.TryGetValue(ItemID, out cost))
		{
			TokenCost = cost;
		}
		NumberText.text = TokenCost.ToString();

		if ((User.Instance.UserData.IAP.InfiniteCoins)  ||
		    User.Instance.UserData.IAP.Coins >= TokenCost)
		{
			var purchase = new TokenReceipt();
			purchase.TokenCost = TokenCost;
			if (SavedGroup != null)
			{
				// The group is attached only when one was given; otherwise the receipt keeps its
				// empty default reference.
				purchase.SavedGroup = new CloudObjectReference(SavedGroup);
			}
			purchase.Item = ItemID;

			purchase.Register(TransactionComplete);
		}
		else
		{
			// The shortfall shown in the dialog: a cost of 5 with 2 coins asks for 3 more.
			var count = TokenCost - User.Instance.UserData.IAP.Coins;
			Toolbar.Instance.ShowOSDialog("Not Enough Tokens",
			               "You need " + count + " more tokens to make this purchase. Would you like to purchase them now?",
			               Toolbar.Instance.IAPWindowClicked);
		}
	}

	private void TransactionComplete(SyncObject appObject, bool failed)
	{
		if (OnPurchaseFinished != null)
		{
			// The failed flag is passed boxed as the event sender.
			OnPurchaseFinished(failed, EventArgs.Empty);
		}
	}
}
