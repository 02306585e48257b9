using System.Collections;
using UnityEngine;

public class MiniProfile : MonoBehaviour
{
	public UnityEngine.UI.RawImage ProfileImage;
	public Texture2D DefaultImage;
	public UnityEngine.UI.Text DisplayName;
	public UnityEngine.UI.Image OnlineStatus;
	public UnityEngine.UI.Image ChatIcon;
	public UnityEngine.UI.Text ChatTextCount;
	public FlagSetter FlagIcon;
	public GameObject ScheduleIcon;
	public CanvasGroup FaderGroup;
	bool m_profileSet;
	bool m_virgin = true;
	
	/// <summary>
	/// Sets the profile of the MiniProfile.
	/// </summary>
	/// <param name='card'>
	/// Card to set to
	/// </param>
	public void SetProfile(DIVRCard card) 
	{
		if(DefaultImage != null) 
		{
			ProfileImage.texture = DefaultImage;
		}
		
		StartCoroutine(DoSetProfile(card));
	}
	
	
	/// <summary>
	/// Load the profile with the specified ID.
	/// </summary>
	/// <param name='id'>
	/// Identifier of the profile to load
	/// </param>
	public void LoadProfile(string id) 
	{
		if(DefaultImage != null)
		{
			ProfileImage.texture = DefaultImage;
		}
		
		if(id == User.Instance.Profile.ServerID) 
		{
			LinkedProfile = User.Instance.Profile;
		}
		
		
		if(LinkedProfile == null || LinkedProfile.ServerID != id) 
		{
			LinkedProfile = SyncObject.Create<DIVRCard>(id);
			LinkedProfile.Init();
			LinkedProfile.Register();
			StartCoroutine(StartLoadingAnim());
		}
		else 
		{
			SetProfile(LinkedProfile);
			transform.localScale = Vector3.one;
		}
	}
	
	IEnumerator StartLoadingAnim() 
	{
		if(LinkedProfile == null || Loading)
		{
			Destroy(gameObject);
			yield break;
		}
		
		Loading = true;
		
		float fadetime = 0.5f;
		if(m_virgin == true) 
		{
			FaderGroup.alpha = 0.25f;
		}
		else 
		{
			float start = FaderGroup.alpha;
			float t = 0;
			while(t < 1f) 
			{
				FaderGroup.alpha = Mathf.Lerp(start, 0.25f, t);
				t += Time.deltaTime * (1 / fadetime);
				yield return null;
			}
		}
		
		
		while(LinkedProfile.Syncing == true) 
		{
			yield return null;
		}
		m_profileSet = false;
		
		yield return StartCoroutine(DoSetProfile(LinkedProfile));
		
		while(m_profileSet == false) 
		{
			yield return null;
		}


		Loading = false;
		FaderGroup.alpha = 0.25f;
		{
			float start = FaderGroup.alpha;
			{
				float t = 0;
				while(t < 1f) 
				{
					FaderGroup.alpha = Mathf.Lerp(start, 1f, t);
					t += Time.deltaTime * (1 / fadetime);
					yield return null;
				}
			}
		}
		
		FaderGroup.alpha = 1;
		
		yield break;
	}
	
	IEnumerator DoSetProfile(DIVRCard card) 
	{
		ChatIcon.gameObject.SetActive(false);
		
		if(card == null) 
		{
			Debug.LogError("Trying to set NULL DIVRCard!");
			m_profileSet = true;
			yield break;
		}
		
		LinkedProfile = card;
		
		if(User.Instance.Verified && Toolbar.Instance.MessageManager.HasNewMessagesFrom(card)) 
		{
			ChatIcon.gameObject.SetActive(true);
			ChatTextCount.text = string.Empty;
		}
		else 
		{
			ChatIcon.gameObject.SetActive(false);
		}
		
		var nextEvent = card.GetNextEvent();
		if(nextEvent == null || nextEvent.DiveTime.ToLocalTime() < System.DateTime.Now) 
		{
			ScheduleIcon.SetActive(false);
		}
		else
		{
			ScheduleIcon.SetActive(true);
		}
			
		
		
		while(card.Images != null && card.Images.Syncing == true) {
			yield return null;
		}
		
		if(card.Images != null && card.Images.Thumbnail != null) 
		{
			if(card.Images.Thumbnail != null && card.Images.Thumbnail.URL != string.Empty 
			&& card.Images.Thumbnail.Status == CloudFileReference.FileStatus.Uploaded) 
			{
				card.Images.Thumbnail.Request();
				while(card.Images.Thumbnail.Status == CloudFileReference.FileStatus.PreparingRequest)  
				{
					yield return null;
				}
			}
			
			if(card.Images.Thumbnail.AsTexture != null) 
			{
				ProfileImage.texture = card.Images.Thumbnail.AsTexture;
			}
			else 
			{
				ProfileImage.texture = DefaultImage;
			}
		}
		else 
		{
			ProfileImage.texture = DefaultImage;
		}
		
		if(card.Headline == string.Empty) 
		{
			DisplayName.text = card.DisplayName;
		}
		else 
		{
			DisplayName.text = card.Headline;
		}
		
		
		FlagIcon.SetCertificationFlag(card.CertLevel, card.Nitrox);
		
		OnlineStatus.color = Color.yellow;
		
		if(SocketManager.Instance != null) 
		{
			SocketManager.Instance.IsOnline(card.ServerID, IsOnlineCallback);
		}
		
		

		m_virgin = false;
		m_profileSet = true;
	}
	
	public void RefreshOnlineStatus() 
	{
		if(LinkedProfile == null || User.Instance == null || User.Instance.Profile == null || SocketManager.Instance == null) 
		{
			return;
		}
		
		if(User.Instance.State == CloudUser.AccountState.NotVerified
		|| User.Instance.State == CloudUser.AccountState.Verified) 
		{
			SocketManager.Instance.IsOnline(LinkedProfile.ServerID, IsOnlineCallback);
		}
		else 
		{
			if(LinkedProfile.ServerID == User.Instance.Profile.ServerID) 
			{
				StartCoroutine(DoSetProfile(LinkedProfile));
			}
			else 
			{
				SocketManager.Instance.IsOnline(LinkedProfile.ServerID, IsOnlineCallback);
			}
		}
		bool hasNewMessages = Toolbar.Instance.MessageManager.HasNewMessagesFrom(LinkedProfile);
		if(hasNewMessages) Debug.LogError("NEW MESSAGE");
		ChatIcon.gameObject.SetActive(hasNewMessages);
	}
	
	void IsOnlineCallback(bool online) 
	{
		OnlineStatus.color = online ? Color.green : Color.yellow;
	}
	
	public void Tapped()
	{
		if(Loading) return;
		ChatIcon.gameObject.SetActive(false);
		Toolbar.Instance.ViewProfile(LinkedProfile);
	}
	
	public DIVRCard LinkedProfile {get;set;}
	public bool Loading {get; private set;}
}
