/*
 * Login screen state that adds email account creation, a Facebook login hook, the terms link and
 * ad banner handling. The banner is hidden while this screen is active and shown again when it is
 * suppressed, unless the player is ad-free. Account creation asks for confirmation before calling
 * the cloud user.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class DIVRLogin : UILoginState
{	
	public override void LoginWithFacebook()
	{
		base.LoginWithFacebook();
		User.Instance.LoginWithFacebook();
	}

	protected override void OnUnsupressed ()
	{
		base.OnUnsupressed ();
		BelmelorAdManager.Instance.HideBanner ();
	}
	
	protected override void OnSupression ()
	{
		base.OnSupression ();
		if (!BelmelorAdManager.Instance.AdFree) {
			BelmelorAdManager.Instance.ShowBanner();
		}
	}

	public void OnDIVRCreateClicked()
	{
		ErrorField.text = string.Empty;
		// The checks run in order, so the age error takes priority over missing fields. An invalid
		// email is reported only once the age is confirmed and both fields are filled.
		if (IsEmailValid() && PasswordField.text.Length > 0 && IsOfAgeToggle.isOn)
		{
			Toolbar.Instance.ShowOSDialog ("Create Account", "Create an account with email "+UsernameField.text.ToLower()+"?", DoCreateAccount);
		}
		else if (!IsOfAgeToggle.isOn)
		{
			ErrorField.text = "Please verify your age.";
			TextBackgroundPanel.color = new Color(0, 0, 0, .5f);
		}
		else if (UsernameField.text.Length == 0 || PasswordField.text.Length == 0)
		{
			ErrorField.text = MissingInfoText.Text;
			TextBackgroundPanel.color = new Color(0, 0, 0, .5f);
		}
		else
		{
			ErrorField.text = "Please use a valid email address.";
			TextBackgroundPanel.color = new Color(0, 0, 0, .5f);
		}
	}

	private void DoCreateAccount()
	{
		IsLoading = true;
		// The lowercased email is used as both username and email.
		CloudUser.InstanceSDK.PrivateData.Username = UsernameField.text.ToLower();
		CloudUser.InstanceSDK.PrivateData.Email = UsernameField.text.ToLower();
		CloudUser.InstanceSDK.CreateAccount(PasswordField.text, AccountCreationFinished);
	}

	public override void TermsClicked()
	{
		Application.OpenURL ("http://www.terms-host.example/terms-of-service/");
	}
}
