/*
 * Labels and handles a store button for one SKU. The amount comes from remote config under the
 * SKU's name and defaults to 2. VUNGLE is a video ad: it shows only when a video can play and
 * hides once pressed. Other SKUs add the store price to the label and start a purchase.
 */
using UnityEngine;
using UnityEngine.UI;

public class IAPButton : MonoBehaviour {
	public string		SKU = string.Empty;
	public bool			Android = true;
	public bool			iOS = true;

	private Text 		m_text;
	private LocalizedString m_localized;

	// Use this for initialization
	void Start( ) 
	{
		m_text = GetComponentInChildren<Text>( );
		m_localized = GetComponentInChildren<LocalizedString>( );
		m_localized.SetOnStart = false;
		int amt = 0;

		if ( !Parse.ParseConfig.CurrentConfig.TryGetValue<int>( SKU, out amt ) ) {
			amt = 2;
		}

		if ( SKU == "VUNGLE" ) {
			m_text.text = string.Format( m_localized.Text, amt );
			gameObject.SetActive( BelmelorAdManager.Instance.CanPlayVideo( ) );
		} else {
			m_text.text = string.Format( m_localized.Text, amt, StoreManager.Instance.GetPrice( SKU ) );
		}
	}

	public void Purchase( )
	{
		Analytics.Track( "IAP", "SKU", SKU );

		if ( SKU == "VUNGLE" ) {
			BelmelorAdManager.Instance.ShowVideo( );
			gameObject.SetActive( false );
		} else {
			StoreManager.Instance.Purchase( SKU );
		}
	}
}
