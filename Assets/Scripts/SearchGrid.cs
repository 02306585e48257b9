using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Parse;
using System;
using System.Linq;
using UnityEngine.UI;


public class SearchGrid : UIState {
	public MiniProfile MiniProfilePrefab;
	public RectTransform GridWindow;
	public CitySearchWindow SearchPrefab;
	public NeedUsersScreen NeedUsersPrefab;
	public RectTransform StatusBar;
	public TokenButton LoadMoreUsersPanel;
	public GameObject NoChatMessageText;
	public GameObject NoFavoritesText;
	public GameObject NoGlobalsText;
	public GameObject NoGPSText;
	public GameObject[] RefreshGroup = new GameObject[]{ };

	public Button LocalButton;
	public Button FavoritesButton;
	public Button ExploreButton;

	public Image OnlineStatusIndicator;
	public LocalizedTextState OnlineStatusText;

	List<MiniProfile> m_profiles = new List<MiniProfile>();
	DateTime m_startTime = DateTime.Now;
	class CachedSearch {
		public List<string> IDs;
		public DateTime Timestamp = DateTime.Now;
	}
	CachedSearch m_localCache;
	CachedSearch m_areaCache;
	NeedUsersScreen m_needUsersUI;

	public enum SearchType {
		Local,
		Global,
		Favorite,
		Messages
	};
	bool m_isRefreshing = false;

	SearchType m_searchType;

	public GPSData SearchAreaGPSData {
		get;
		private set;
	}

	public SearchType CurrentSearch {
		get { return m_searchType; }
		set {
			m_searchType = value;
		}
	}

	protected override void Awake () {
		base.Awake ();

		CurrentSearch = SearchType.Local;

		if (!SaveSystem.KeyExists("RateReminder")) {
			SaveSystem.SetDate("RateReminder", DateTime.Now.AddDays(2));
		}
	}

	void Start() {
		LoadMoreUsersPanel.OnPurchaseFinished += HandleOnPurchaseFinished;
		LoadMoreUsersPanel.gameObject.SetActive(false);

		SocketManager.Instance.OnOnlineStatusChanged += HandleOnOnlineStatusChanged;

		User.Instance.OnGPSUpdated += HandleOnGPSUpdated;


		StartCoroutine(DelayFirstRefresh());
	}


	void HandleOnGPSUpdated(object sender, EventArgs e)
	{
		// New location, clear our cached profiles.
		m_localCache = null;
		Refresh();
	}

	void HandleOnOnlineStatusChanged(object sender, EventArgs e)
	{
		bool status = (bool)sender;
		if (status) {
			OnlineStatusIndicator.color = Color.green;
			OnlineStatusText.ChangeState(1);
			Toolbar.Instance.Refresh();
		} else {
			OnlineStatusIndicator.color = Color.red;
			OnlineStatusText.ChangeState(2);
		}
	}

	void HandleOnPurchaseFinished (object sender, EventArgs e)
	{
		m_localCache = null;
		m_areaCache = null;
		LoadMoreUsersPanel.OnPurchaseFinished -= HandleOnPurchaseFinished;
		Refresh();
	}

	System.Collections.IEnumerator DelayFirstRefresh()
	{
		while (Toolbar.Instance == null) {
			yield return null;
		}
		yield return new WaitForSeconds(3f);
		Toolbar.Instance.Refresh();
	}

	void OnApplicationFocus(bool focused) {
		if (focused && Toolbar.Instance != null) {
			Toolbar.Instance.Refresh();

			float interstitialOdds = 0f;
			ParseConfig.CurrentConfig.TryGetValue("StartAdOdds", out interstitialOdds);
			if (UnityEngine.Random.Range(0f, 1f) <= interstitialOdds) {
				BelmelorAdManager.Instance.ShowInterstitial();
			} else if (!Supressed &&
			    SaveSystem.GetDate("RateReminder", DateTime.MinValue) < DateTime.Now) {
				SaveSystem.SetDate("RateReminder", DateTime.Now.AddDays(3));
				#if UNITY_IOS && !UNITY_EDITOR
				IOSRateUsPopUp.presentRateUsPopUp("Rate Us!", "If you like BELMELOR, please click 'Rate Us' and leave a nice 5 star review!");
				IOSRateUsPopUp.OnComplete += IOSRatePopupComplete;
				#else
				AndroidRateUsPopUp ap = AndroidRateUsPopUp.Create("Rate Us!", "If you like DIVR please rate us 5 stars and help us grow the community!", "https://play.google.com/apps/testing/com.venninteractive.divr");
				ap.OnComplete += AndroidRatePopupComplete;
				#endif
			}
		} else if (focused) {
			StartCoroutine(DelayFirstRefresh());
			if (!User.Instance.Verified && User.Instance.Anonymous != null) {
				User.Instance.Anonymous.LoginCount++;
				User.Instance.Anonymous.Dirty = true;
			}
		}
	}

	void IOSRatePopupComplete(IOSDialogResult result) {
		if (result == IOSDialogResult.REMIND) {
			SaveSystem.SetDate("RateReminder", DateTime.Now.AddDays(1));
		} else if (result == IOSDialogResult.NO) {
			SaveSystem.SetDate("RateReminder", DateTime.Now.AddDays(UnityEngine.Random.Range(30, 360)));
		} else {
			SaveSystem.SetDate("RateReminder", DateTime.MaxValue);
		}
	}

	void AndroidRatePopupComplete(AndroidDialogResult result) {
		if (result == AndroidDialogResult.REMIND) {
			SaveSystem.SetDate("RateReminder", DateTime.Now.AddDays(1));
		} else if (result == AndroidDialogResult.NO) {
			SaveSystem.SetDate("RateReminder", DateTime.Now.AddDays(UnityEngine.Random.Range(30, 360)));
		} else {
			SaveSystem.SetDate("RateReminder", DateTime.MaxValue);
		}
	}

	protected override void OnUnsupressed ()
	{
		base.OnUnsupressed ();
		Toolbar.Instance.Refresh();
	}

	protected override void OnSupression ()
	{
		base.OnSupression ();
		if (m_needUsersUI != null && !m_needUsersUI.Supressed) {
			m_needUsersUI.Supressed = true;
		}
	}

	IEnumerator RefreshWhenGPSIsReady() {
		yield return null;

		// Wait for GPS...
		while (Input.location.status != LocationServiceStatus.Running || 
		       (Input.location.lastData.longitude == 0 && Input.location.lastData.latitude == 0)) {
			NoGPSText.gameObject.SetActive(CurrentSearch == SearchType.Local);
			yield return null;
		}
		if (User.Instance.Anonymous != null) {
			User.Instance.Anonymous.Location = CloudGeoPoint.FromLocationInfo (Input.location.lastData);
			User.Instance.Anonymous.Dirty = true;
		}
		NoGPSText.gameObject.SetActive(false);
		Toolbar.Instance.Refresh(true);
	}

	public void Refresh(bool force = false) {
		// Bail early if we are already doing this.
		if (m_isRefreshing) {
			return;
		}
		if (User.Instance.Verified && User.Instance.Profile.Banned) {
			return;
		}
		// Bail if we are hidden as well.
		if (Supressed) {
			return;
		}
		if (User.Instance.UserData == null) {
			return;
		}

		// Hide the UI if they don't now need to use the ui.
		if (m_needUsersUI != null && !m_needUsersUI.Supressed) {
			m_needUsersUI.Supressed = true;
		}


		// Local search is based on users GPS so we need to wait for that...
		if (CurrentSearch == SearchType.Local) {
			if (Input.location.lastData.longitude == 0) {
				if (Input.location.lastData.latitude == 0) {
					StartCoroutine(RefreshWhenGPSIsReady());
					return;
				}
			}
		}


		// Update online status, users might have gone inactive since our last query, and vice versa.
		foreach (MiniProfile mp in m_profiles) {
			if (mp != null) {
				mp.RefreshOnlineStatus();
			}
		}

		// We are only going out to do this when necessary or if they pulled to refresh.
		IsRefreshing(true);

		if (BelmelorAdManager.Instance.AdFree) {
			StatusBar.anchoredPosition = new Vector2(StatusBar.anchoredPosition.x, 0f);
		} else {
			StatusBar.anchoredPosition = new Vector2(StatusBar.anchoredPosition.x, 90f);
		}

		if (CurrentSearch == SearchType.Local) {
			LocalButton.transform.parent.gameObject.SetActive(true);
			NoChatMessageText.gameObject.SetActive(false);

			// We can use the cached version.
			if (m_localCache != null) {
				if (DateTime.Now.Subtract(m_localCache.Timestamp).TotalHours > ParseConfig.CurrentConfig.Get<float>("SearchCacheHours")) {
					// Going to be out dated, clear and re-retrieve.
					m_localCache = null;
				}
			}

			if (m_localCache == null) {
				Server.Instance.RunCustomQuery("FindUsers", CloudGeoPoint.FromLocationInfo(Input.location.lastData), QueryComplete);
			} else {
				if (User.Instance.Verified && !m_localCache.IDs.Contains(User.Instance.Profile.ServerID)) {
					m_localCache.IDs.Insert(0, User.Instance.Profile.ServerID);
				}
				QueryComplete(m_localCache.IDs);
			}

			LocalButton.GetComponent<Image>().color = LocalButton.colors.highlightedColor;
			FavoritesButton.GetComponent<Image>().color = FavoritesButton.colors.normalColor;
			ExploreButton.GetComponent<Image>().color = ExploreButton.colors.normalColor;
		}
		else if (CurrentSearch == SearchType.Global) {
			IsRefreshing(true);
			LocalButton.transform.parent.gameObject.SetActive(true);
			NoChatMessageText.gameObject.SetActive(false);
			// We can use the cached version.
			if (m_areaCache != null) {
				if (DateTime.Now.Subtract(m_areaCache.Timestamp).TotalHours > ParseConfig.CurrentConfig.Get<float>("SearchCacheHours") * 2f) {
					// Going to be out dated, clear and re-retrieve.
					m_areaCache = null;
				}
			}
			
			if (m_areaCache == null) {
				Server.Instance.RunCustomQuery("FindUsers", SearchAreaGPSData.AsGeoPoint, QueryComplete);
			} else {
				QueryComplete(m_areaCache.IDs);
			}
			LocalButton.GetComponent<Image>().color = LocalButton.colors.normalColor;
			FavoritesButton.GetComponent<Image>().color = FavoritesButton.colors.normalColor;
			ExploreButton.GetComponent<Image>().color = ExploreButton.colors.highlightedColor;
		}
		else if (CurrentSearch == SearchType.Favorite) {
			IsRefreshing(true);

			LocalButton.transform.parent.gameObject.SetActive(true);

			LocalButton.GetComponent<Image>().color = LocalButton.colors.normalColor;
			FavoritesButton.GetComponent<Image>().color = FavoritesButton.colors.highlightedColor;
			ExploreButton.GetComponent<Image>().color = ExploreButton.colors.normalColor;

			NoChatMessageText.gameObject.SetActive(false);

			List<Interaction> favorites = InteractionHelper.Instance.GetFavorites();
			var ids = new List<string>();
			foreach (Interaction i in favorites) {
				ids.Add(i.OtherProfile.ServerID);
			}
			QueryComplete(ids);
		}
		else if (CurrentSearch == SearchType.Messages) {
			IsRefreshing(true);

			LocalButton.transform.parent.gameObject.SetActive(false);

			LocalButton.GetComponent<Image>().color = LocalButton.colors.normalColor;
			FavoritesButton.GetComponent<Image>().color = FavoritesButton.colors.normalColor;
			ExploreButton.GetComponent<Image>().color = ExploreButton.colors.normalColor;



			List<string> ids = new List<string>();

			foreach (ChatGroup group in Toolbar.Instance.MessageManager.KnownGroups) {
				foreach (PublicUserData u in group.Participants) {
					if (u.ServerID == User.Instance.Profile.ServerID) {
						continue;
					}
					if (ids.Contains(u.ServerID)) {
						continue;
					}
					ids.Add(u.ServerID);
				}
			}

			NoChatMessageText.gameObject.SetActive(ids.Count == 0);

			QueryComplete(ids);
		}
	}

	void QueryComplete(List<string> ids) {
		IsRefreshing(false);
		if (ids == null) {
			return;
		}

		NoFavoritesText.gameObject.SetActive(ids.Count == 0 && CurrentSearch == SearchType.Favorite);
		NoGlobalsText.gameObject.SetActive(ids.Count == 0 && CurrentSearch == SearchType.Global);
		// Remove blocked users.
		for (int i = ids.Count - 1; i >= 0; i--) {
			if (string.IsNullOrEmpty(ids[i]) || InteractionHelper.Instance.IsBlocked(ids[i])) {
				ids.RemoveAt(i);
			}
		}

		// Cache this so that we dont have to query everytime.
		if (CurrentSearch == SearchType.Local &&
		    m_localCache == null && ids.Count > 0) {
			m_localCache = new CachedSearch();
			m_localCache.IDs = ids;

			// Ensure user is first.
			int idx = m_localCache.IDs.IndexOf(User.Instance.Profile.ServerID);
			if (idx > 0) {
				m_localCache.IDs.RemoveAt(idx);
				m_localCache.IDs.Insert(0, User.Instance.Profile.ServerID);
			} else if (idx == -1) {
				ids.Insert(0, User.Instance.Profile.ServerID);
				m_localCache.IDs.Insert(0, User.Instance.Profile.ServerID);
			}

			int dupeCount = 0;
			int dupeIDX = -1;
			for (int i=0;i<m_localCache.IDs.Count;i++) {
				if (m_localCache.IDs[i] == User.Instance.Profile.ServerID) {
					dupeCount++;
					dupeIDX = i;
				}
			}
			if (dupeCount > 1) {
				m_localCache.IDs.RemoveAt(dupeIDX);
			}
		}

		int countNeedToUnlock = ParseConfig.CurrentConfig.Get<int>("AreaUnlockProfiles");
		if (CurrentSearch == SearchType.Local && ids.Count < countNeedToUnlock) {
			if (m_needUsersUI == null) {
				m_needUsersUI = GameObject.Instantiate(NeedUsersPrefab);
			}
			m_needUsersUI.Supressed = false;

			m_needUsersUI.UsersNeeded = countNeedToUnlock - ids.Count;

			if (!User.Instance.Verified && User.Instance.Anonymous != null) {
				User.Instance.Anonymous.AreaLocked = true;
				User.Instance.Anonymous.UsersLeft = countNeedToUnlock - ids.Count;
				User.Instance.Anonymous.Dirty = true;
			}
			return;
		}

		// Cache the area search as well.
		if (CurrentSearch == SearchType.Global &&
		    m_areaCache == null && ids.Count > 0) {
			m_areaCache = new CachedSearch();
			m_areaCache.IDs = ids;
			int idx = m_areaCache.IDs.IndexOf(User.Instance.Profile.ServerID);
			if (idx > 0) {
				m_areaCache.IDs.RemoveAt(idx);
				m_areaCache.IDs.Insert(0, User.Instance.Profile.ServerID);
			}
		}

		// clean up our current profiles before we load our new ones.
		if (ids.Count < m_profiles.Count) {
			for (int i = ids.Count; i < m_profiles.Count; i++) {
				if(m_profiles[i] != null){
					
					Destroy(m_profiles[i].gameObject);
					m_profiles[i] = null;
				}
			}
		}
		for (int i=m_profiles.Count-1;i>=0;i--) {
			if (m_profiles[i] == null) {
				m_profiles.RemoveAt(i);
			}
		}

		// Create more if we need them.
		int newProfileCount = Mathf.Max(ids.Count - m_profiles.Count, 0);
		StartCoroutine(DoLoadProfilesSlowly(newProfileCount, ids));
	}

	IEnumerator DoLoadProfilesSlowly(int newProfileCount, List<string> ids) {
		for (int i=0;i<newProfileCount;i++) {
			MiniProfile profile = GameObject.Instantiate(MiniProfilePrefab);
			profile.transform.SetParent(GridWindow);
			profile.transform.localScale = Vector3.one;
			profile.transform.localPosition = Vector3.zero;
			m_profiles.Add(profile);
		}

		if (ids.Count != m_profiles.Count) {
			Debug.LogError("LOGIC ERROR. IDs = " + ids.Count + ". Profiles = " + m_profiles.Count);
		}

		for (int i=0;i<ids.Count;i++) {
			m_profiles[i].LoadProfile(ids[i]);
			if (i > 0 && i % 12 == 0) {
				yield return new WaitForSeconds(0.066f + (0.1f * (i/12)));
			} else if (i > 0 && i % 3 == 0) {
				yield return null;
			}
		}
	}

	public void LocalSearchClicked() {
		if (CurrentSearch == SearchType.Local) {
			return;
		}

		CurrentSearch = SearchType.Local;
		Refresh();
	}

	public void GlobalSearchClicked() {
		Manager.Push(SearchPrefab);
	}

	public void SearchInArea(GPSData area) {
		if (area == null) {
			CurrentSearch = SearchType.Local;
		} else {
			CurrentSearch = SearchType.Global;
			SearchAreaGPSData = area;
			m_areaCache = null;
		}
		Refresh();
	}

	public void FavoriteSearchClicked() {
		if (CurrentSearch == SearchType.Favorite) {
			return;
		}
		CurrentSearch = SearchType.Favorite;
		Refresh();
	}

	public void PushLogin(bool askFirst) {
		Toolbar.Instance.PushLogin(askFirst);
	}

	public void IsRefreshing(bool value) {
		m_isRefreshing = value;

		var refresher = GridWindow.GetComponent<ScreenRefresher>();
		if (refresher != null) {
			refresher.SetRefresh(value);
		}
	}

}
