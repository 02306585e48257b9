/*
 * Profile editing screen for the signed-in user: it loads the profile into form fields, writes
 * them back on save, and runs the first-visit flow that leads a new user to the picture picker.
 * m_presaving is set before pushing a child screen, so returning here skips reloading and only
 * refreshes the picture.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using Parse;

public class ProfileEditor : UIState 
{
	public RawImage ProfileImageField;
	public InputField DisplayNameField;
	public InputField BirthMonth;
	public InputField BirthDay;
	public InputField BirthYear;
	public InputField HeadlineText;
	public InputField DiveCountField;
	public InputField HomeCity;
	public Text FriendReferral;
	public Toggle MaleToggle;
	public Toggle FemaleToggle;
	public Toggle NitroxToggle;
	public Toggle TechnicalToggle;
	public Toggle ChatPrivacyToggle;
	public Slider CertificationField;
	public Text CertificationLabel;
	public InputField Description;
	public FlagSetter FlagPanel;
	public FlagSelector SelectFlagsPrefab;
	public Button CancelButton;
	public ProfileImageManager ImageSelectorPrefab;

	/// <summary>
	/// True while a child screen pushed from here is on top, or after the new-user popup opens;
	/// OnUnsupressed reads it and then clears it.
	/// </summary>
	private bool m_presaving;

	protected override void OnUnsupressed ()
	{
		base.OnUnsupressed ();
		HeadlineText.gameObject.SetActive (true);
		DisplayNameField.gameObject.SetActive (true);
		// A fresh visit reloads every field, while a return from a child screen keeps the edits
		// already typed into the form.
		if (!m_presaving)
		{
			StartCoroutine (SetUser ());
		}
		else if (User.Instance.Profile.Images.Thumbnail != null)
		{
			ProfileImageField.texture = User.Instance.Profile.Images.Thumbnail.AsTexture;
		}

		if (!BelmelorAdManager.Instance.AdFree) 
		{
			BelmelorAdManager.Instance.HideBanner();
		}

		m_presaving = false;
	}

	protected override void OnSupression ()
	{
		base.OnSupression ();
		HeadlineText.gameObject.SetActive (false);
		DisplayNameField.gameObject.SetActive (false);
		if (!BelmelorAdManager.Instance.AdFree) 
		{
			BelmelorAdManager.Instance.ShowBanner();
		}
	}
	
	private IEnumerator SetUser ()
	{
		while (!User.Instance.Verified)
		{
			yield return null;
		}

		var user = User.Instance.Profile;
		if (user == null)
		{
			user = new DIVRCard();
			User.Instance.PrivateData.PublicData = new CloudObjectReference (user);
		}
		
		Debug.LogError("LOADING USER");
		// New users cannot cancel out of their first edit, and users who already gave a referral
		// don't see the referral field again.
		if (User.Instance.NewUser)
		{
			CancelButton.gameObject.SetActive(false);
		}
		else if (User.Instance.PrivateData.HasReferral)
		{
			FriendReferral.transform.parent.gameObject.SetActive(false);
		}

		// A year of 1900 or earlier counts as unset, so the birthday fields stay blank.
		if (user.Birthday.Year > 1900)
		{
			BirthMonth.text = user.Birthday.Month.ToString();
			BirthDay.text = user.Birthday.Day.ToString();
			BirthYear.text = user.Birthday.Year.ToString();
		}
	
		MaleToggle.isOn = user.Male;
		FemaleToggle.isOn = user.Female;

		NitroxToggle.isOn = user.Nitrox;
		TechnicalToggle.isOn = user.Technical;
		CertificationField.value = user.CertLevel;
		DiveCountField.text = user.DiveCount.ToString();

		HomeCity.text = user.HomeCity;

		DisplayNameField.text = user.DisplayName;
		HeadlineText.text = user.Headline;
		Description.text = user.Description;

		ChatPrivacyToggle.isOn = user.RequiresChatPermission;
		while (user.Images.Syncing)
		{
			yield return null;
		}
		
		if (user.Images.Thumbnail.URL != string.Empty)
		{
			Debug.LogError ("USING SERVER PIC");
			// Only a Remote file is requested; a file that is already loading or loaded is just
			// waited on.
			if (user.Images.Thumbnail.Status == CloudFileReference.FileStatus.Remote)
			{
				user.Images.Thumbnail.Request();
			}

			while (user.Images.Thumbnail.Status != CloudFileReference.FileStatus.Completed)
			{
				yield return null;
			}
		}
		CertSliderChanged ();

		if (User.Instance.Profile.Images.Thumbnail.AsTexture)
		{
			ProfileImageField.texture = User.Instance.Profile.Images.Thumbnail.AsTexture;
		}
		
		if (User.Instance.NewUser)
		{
			yield return null; // after OnUnsupressed ends, so closing the popup doesn't load the user and show it again
			m_presaving = true;
			var popup = Toolbar.Instance.ShowAppMessage("Welcome to DIVR!\r\nIt is time to create your profile starting with your picture.");
			popup.OnClosed += HandleOnClosed;
		}
	}

	/// <summary>
	/// Unsubscribes first so this handler runs once per popup, then opens the picture picker, which
	/// also sets m_presaving.
	/// </summary>
	void HandleOnClosed (object sender, EventArgs e)
	{
		(sender as SystemMessagePopup).OnClosed -= HandleOnClosed;
		ChangeProfilePic ();
	}

	public void CertSliderChanged ()
	{
		var stateController = CertificationLabel.GetComponent<LocalizedTextState>();
		if (stateController != null)
		{
			// The slider value is truncated to an int to choose both the label state and the
			// certification flag, and the flag also depends on the Nitrox toggle. Without a
			// LocalizedTextState on the label, neither is updated.
			stateController.ChangeState((int)CertificationField.value);
			FlagPanel.SetCertificationFlag((int)CertificationField.value, NitroxToggle.isOn);
		}
	}

	public void SaveProfile()
	{
		var user = User.Instance.Profile;			

		user.DisplayName = DisplayNameField.text;
		user.Headline = HeadlineText.text;
		user.Male = MaleToggle.isOn;
		user.Female = FemaleToggle.isOn;

		// The birthday changes only when month and year are filled and the year is before the
		// current one. A blank day becomes 01, and the text is parsed as month/day/year with the
		// invariant culture, so 2/30/1990 fails TryParse and the old birthday is kept.
		if (BirthMonth.text != string.Empty && BirthYear.text != string.Empty)
		{
			if (int.Parse(BirthYear.text) < DateTime.Now.Year)
			{
				if (BirthDay.text == string.Empty)
				{
					BirthDay.text = "01";
				}
				DateTime birthday;
				if (DateTime.TryParse(BirthMonth.text+"/"+BirthDay.text+"/"+BirthYear.text, CultureInfo.InvariantCulture, DateTimeStyles.None, out birthday))
				{
					user.Birthday = birthday;
				}
			}
		}
		if (DiveCountField.text == string.Empty)
		{
			user.DiveCount = 0;
		}
		else
		{
			user.DiveCount = int.Parse(DiveCountField.text);
		}
		user.CertLevel = (int)CertificationField.value;
		user.Nitrox = NitroxToggle.isOn;
		user.Technical = TechnicalToggle.isOn;
		user.Description = Description.text;
		user.RequiresChatPermission = ChatPrivacyToggle.isOn;
		user.HomeCity = HomeCity.text;
		User.Instance.SaveProfile();

		// The referral is registered without the loading overlay, so this save doesn't wait for
		// it.
		if (FriendReferral.text != string.Empty)
		{
			VerifyFriend(false);
		}

		Manager.Pop ();
		// The verification popup appears only on the first save, after which NewUser is cleared.
		if (User.Instance.NewUser)
		{
			User.Instance.NewUser = false;
			var popup = Toolbar.Instance.ShowAppMessage("In order to validate your account, we've sent you an email with a code in it. You'll need to enter that code before you can chat.");
			popup.OnClosed += Toolbar.Instance.HandleVerifyOnClosed;
		}

		// The location is taken from Input.location's last reading and is registered only once.
		if (!user.MyLocation.Registered)
		{
			user.MyLocation.Location = CloudGeoPoint.FromLocationInfo(Input.location.lastData);
			user.MyLocation.Current = true;
			user.MyLocation.Register();
		}
	}

	public void ChangeProfilePic()
	{
		m_presaving = true;
		Manager.Push (ImageSelectorPrefab);
	}

	public void LogoutClicked()
	{
		User.Instance.Logout();
		Manager.PopToDefault ();
	}

	public void SelectFlagsClicked()
	{
		m_presaving = true;
		Manager.Push (SelectFlagsPrefab);
	}

	public void VerifyFriend(bool makeUserWait)
	{
		if (FriendReferral.text == string.Empty)
		{
			return;
		}
		if (makeUserWait)
		{
			IsLoading = true;
		}

		var referal = new FriendReferral()
		{
			ReferredBy = FriendReferral.text
		};
		referal.Register(ReferralRegistered);
	}

	/// <summary>
	/// On success, marks the private data dirty so the referral flag gets saved; on failure nothing
	/// happens.
	/// </summary>
	void ReferralRegistered (SyncObject appObject, bool failed)
	{
		if (!failed)
		{
			User.Instance.PrivateData.HasReferral = true;
			User.Instance.PrivateData.Dirty = true;
			Toolbar.Instance.ShowOSMessage("Success!", "As soon as you verify your account you will get a reward!");
		}
	}
}
