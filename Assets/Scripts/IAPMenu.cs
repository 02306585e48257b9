using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

public class IAPMenu : UIState 
{
	public Animator InfinityPanel;
	public RectTransform BasePanel;

	public RectTransform SalePanel;
	public Text SaleText;

	protected override void OnUnsupressed ()
	{
		base.OnUnsupressed ();
		if (!User.Instance.Verified)
		{
			Toolbar.Instance.PushLogin(false);
			return;
		}

		StartCoroutine (Reshuffle ());

		SaleText.text = Parse.ParseConfig.CurrentConfig.Get<string>("Sale")
							.Replace("<L>", "\r\n");

		if (!string.IsNullOrEmpty (SaleText.text))
		{
			if (SaveSystem.KeyExists("LastSale"))
			{
				if (DateTime.Parse(SaveSystem.GetString("LastSale", string.Empty)).Date != DateTime.Today)
				{
					StartCoroutine(OpenSaleInSeconds(.1f));
				}
			}
			else
			{
				StartCoroutine(OpenSaleInSeconds(.1f));
			}
		}
	}

	private IEnumerator OpenSaleInSeconds(float time)
	{
		yield return new WaitForSeconds(time);
		SalePanel.gameObject.SetActive (true);
		SaveSystem.SetString ("LastSale", DateTime.Now.ToLongDateString());
		SalePanel.SetAsLastSibling ();
	}

	private IEnumerator Reshuffle()
	{
		yield return null;
		BasePanel.SetAsLastSibling ();
		yield return null;
		BasePanel.SetAsLastSibling ();
	}

	public void OpenInfinityPanel()
	{
		InfinityPanel.SetBool ("UnSupressed", true);
		(InfinityPanel.transform as RectTransform).SetAsLastSibling ();
	}

	public void CloseInfinityPanel()
	{
		InfinityPanel.SetBool ("UnSupressed", false);
	}
}
