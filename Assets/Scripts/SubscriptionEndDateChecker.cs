/*
 * Fills this object's Text, used as a format string, with the local date the infinite subscription
 * expires, after waiting each frame until the user's IAP data exists.
 */
using System;
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

public class SubscriptionEndDateChecker : MonoBehaviour 
{

	// Use this for initialization
	void Start () 
	{
		StartCoroutine (WaitForIAP ());
	}

	IEnumerator WaitForIAP()
	{
		Text text = GetComponent<Text>();
		if (text == null)
		{
			Debug.LogError("NO TEXT COMPONENT FOUND!", gameObject);
			yield break;
		}
		while (User.Instance.UserData == null || User.Instance.UserData.IAP == null)
		{
			yield return null;
		}

		DateTime expires = User.Instance.UserData.IAP.InfiniteExpiration.ToLocalTime();

		text.text = string.Format(text.text, expires.ToShortDateString());
	}
}
