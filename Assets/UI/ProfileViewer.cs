/*
 * Shows one diver's profile card: text details, certification, flags, their next scheduled dive, a
 * full-size picture with clickable thumbnails, and the like, chat, favorite, hide and report
 * controls. SetUser is the entry point and has to run first, because every handler reads
 * CurrentProfile and m_ownerInteraction. Chat opens when both sides consent. The viewer consents
 * when their own profile needs no permission or they have liked the other user. The other user
 * consents when their profile needs no permission, when they have sent unread messages, or through
 * their own interaction, which is fetched asynchronously into OtherInteractionLoaded. The flags
 * m_canLike, m_canChat and m_buddyWillChat carry that state between these steps. Images load
 * through a server query and coroutines that poll the file status each frame.
 */
using UnityEngine;
using System;
using System.Collections;
using UnityEngine.UI;
using Parse;

public class ProfileViewer : UIState
{
    public RawImage MainImagePanel;
    public RectTransform ThumbnailParent;
    public RibbonPanel ThumbnailPanelPrefab;
    public RectTransform ToggleablePanel;
    public Text HeadlineField;
    public Text DisplayNameField;
    public Text AgeGenderField;
    public Text CertificationText;
    public Text TechnicalText;
    public Text NitroxText;
    public FlagSetter CertFlag;
    public Text Description;
    public LocalizedString ReportTitle;
    public LocalizedString ReportMessage;
    public LocalizedString HideTitle;
    public LocalizedString HideMessage;
    public Button ChatButton;
    public Image OkayImage;
    public Image FavoriteImage;
    public Image HideImage;
    public Button ReportButton;
    public RectTransform FlagParent;

    public Image ScheduleButton;
    public CanvasGroup ScheduleParent;
    public Text DiveSite;
    public Text CityDive;
    public Text DiveTime;
    public Text DiveInfo;
    public Text DiveNotes;

    public DIVRCard CurrentProfile { get; set; }

    public Color OkayOnColor = Color.cyan;
    public Color FavoriteOnColor = Color.yellow;
    public Color HideOnColor = Color.red;

    public LocalizedTextState OKBeforeChatExplanation;

    /// <summary>
    /// The viewer's own interaction record toward CurrentProfile. It is looked up in SetUser, and
    /// OkayClicked creates it when it is missing.
    /// </summary>
    private Interaction m_ownerInteraction;
    private bool m_canLike = false;
    private bool m_canChat = false;
    /// <summary>
    /// Whether the viewed user is taken to accept chat. Their permission setting, unread messages,
    /// their interaction or SetCanChat(true) sets it.
    /// </summary>
    private bool m_buddyWillChat = false;
    /// <summary>
    /// Saved before the chat button may be tinted yellow, and restored by ChatClicked.
    /// </summary>
    private Color m_normalChatColor = Color.gray;
    private bool m_showingSchedule = false;

    public void SetUser(DIVRCard user)
    {
        // The schedule panel starts hidden on every call, so a reused viewer does not open with it
        // showing.
        m_showingSchedule = false;
        ScheduleParent.alpha = 0;

        // A null user pops the state before any field is touched.
        if(user == null)
        {
            Debug.LogError("User given to viewer was null!");
            Manager.Pop();
            return;
        }
        CurrentProfile = user;
        FindUserImages(user);
        // The main picture comes from the profile's picture reference; the thumbnail strip loads
        // separately through FindUserImages.
        StartCoroutine(LoadFullSizePicture(user.ProfilePic.AppObject as ProfileImage));

        m_ownerInteraction = InteractionHelper.Instance.LookupInteraction(CurrentProfile);
        HandleChatInteraction();

        // An empty headline leaves the field's previous text in place.
        if(user.Headline != string.Empty)
        {
            HeadlineField.text = "\"" + user.Headline + "\"";
        }

        DisplayNameField.text = user.DisplayName;

        string ageString = string.Empty;
        // A birthday year above 1901 counts as set. Both gender flags give "Other". For example,
        // age 30 with only Female gives "30, Female", and no birthday with only Male gives "Male".
        if(user.Birthday.Year > 1901)
        {
            if(user.Male && user.Female)
            {
                ageString = user.Age + ", Other";
            }
            else if(user.Male)
            {
                ageString = user.Age + ", Male";
            }
            else if (user.Female)
            {
                ageString = user.Age + ", Female";
            }
            else
            {
                ageString = "Age " + user.Age;
            }
        }
        else if(user.Male || user.Female)
        {
            if(user.Male && user.Female)
            {
                ageString = "Other";
            }
            else if (user.Male)
            {
                ageString = "Male";
            }
            else if (user.Female)
            {
                ageString = "Female";
            }
        }

        // The city is appended after any age or gender text, e.g. "30, Female from" followed by
        // the city.
        if(user.HomeCity != string.Empty)
        {
            ageString += " from " + user.HomeCity;
        }

        AgeGenderField.text = ageString;
        TechnicalText.gameObject.SetActive(user.Technical);
        NitroxText.gameObject.SetActive(user.Nitrox);

        CertFlag.SetCertificationFlag(user.CertLevel, user.Nitrox);

        // The certification text picks its localized state by cert level, and the dive count is
        // appended to that result, e.g. "... ~120 dives".
        LocalizedTextState state = CertificationText.GetComponent<LocalizedTextState>();
        if(state)
        {
            state.ChangeState(user.CertLevel);
        }

        if(user.DiveCount != 0)
        {
            Text t = state.GetComponent<Text>();
            t.text = t.text + " ~" + user.DiveCount + " dives"; 
        }


        Description.text = user.Description;


        var evnt = user.GetNextEvent();
        // The dive stays listed until two hours after its start time; a 9:00 dive shows until
        // 11:00. Otherwise the whole schedule button is hidden.
        if(evnt != null && evnt.DiveTime.AddHours(2) > DateTime.Now)
        {
            DiveSite.text = evnt.SiteName;
            CityDive.text = evnt.CityName;
            // "t" prints only the first letter of the AM/PM designator, e.g. "09:30 A".
            DiveTime.text = evnt.DiveTime.ToLongDateString() + " @ " + evnt.DiveTime.ToString("hh:mm t");
            DiveNotes.text = evnt.Notes;
                
            string infoText = string.Empty;
            // Builds a phrase only when at least one dive flag is set. Beach, boat and night give
            // "This is a beach and boat dive at night"; boat and technical give "This is a boat
            // technical dive".
            if(evnt.BeachDive || evnt.BoatDive || evnt.TechnicalDive || evnt.NightDive)
            {
                infoText = "This is a ";
                if(evnt.BeachDive && evnt.BoatDive)
                {
                    infoText += "beach and boat ";
                }
                else if(evnt.BeachDive)
                {
                    infoText += "beach ";
                }
                else if(evnt.BoatDive)
                {
                    infoText += "boat ";
                }

                if(evnt.TechnicalDive)
                {
                    infoText += "technical ";
                }

                infoText += "dive";

                if(evnt.NightDive)
                {
                    infoText += " at night";
                }
            }
                
            DiveInfo.text = infoText;
        }
        else
        {
            ScheduleButton.transform.parent.gameObject.SetActive(false);
        }

        // Viewing one's own profile hides every social control.
        if(user.ServerID == User.Instance.Profile.ServerID)
        {
            OKBeforeChatExplanation.gameObject.SetActive(false);
            OkayImage.transform.parent.gameObject.SetActive(false);
            FavoriteImage.gameObject.SetActive(false);
            ChatButton.gameObject.SetActive(false);
            HideImage.gameObject.SetActive(false);
            ReportButton.gameObject.SetActive(false);
        }
        else
        {            
            if(m_ownerInteraction != null)
            {
                if(m_ownerInteraction.HasLiked)
                {
                    OkayImage.color = OkayOnColor;
                }

                if(m_ownerInteraction.Favorite)
                {
                    // An existing favorite also hides the first TokenButton found among the
                    // children.
                    FavoriteImage.color = FavoriteOnColor;
                    // Kind of a dumb way to do this...
                    TokenButton b = GetComponentInChildren<TokenButton>();
                    if(b)
                    {
                        b.gameObject.SetActive(false);
                    }
                }
            }
        }

        // Each flag gets a new object with a FlagSetter and an Image, placed under FlagParent.
        foreach(var flag in user.Flags)
        {
            GameObject go = new GameObject("userFlag"+flag);
            FlagSetter flagSetter = go.AddComponent<FlagSetter>();
            flagSetter.FlagImage = go.AddComponent<Image>();
            flagSetter.transform.SetParent(FlagParent.transform);
            flagSetter.transform.localScale = Vector3.one;
            flagSetter.transform.localPosition = Vector3.zero;

            flagSetter.CurrentFlag = flag;
        }
    }

    private void HandleChatInteraction()
    {
        // A logged-out or unverified viewer gets neither chat nor like; an unverified one is also
        // asked to verify their email.
        if(!User.Instance.LoggedIn)
        {
            SetCanChat(false, false);
	        SetCanLike(false);
            OKBeforeChatExplanation.ChangeState(2); // hack
            return;
        }

        if(!User.Instance.PrivateData.Verified)
        {
            SetCanChat(false, false);
            SetCanLike(false);

            OKBeforeChatExplanation.ChangeState(2); // hack
			Toolbar.Instance.PushEmailVerificationPopup();
            return;
        }

        // Captured before the yellow tint below, so ChatClicked can restore the original color.
        m_normalChatColor = ChatButton.GetComponent<Image>().color;

        // The viewer consents to chat when their profile needs no permission or they have already
        // liked this user.
        bool meWillChat = !User.Instance.Profile.RequiresChatPermission || (m_ownerInteraction != null && m_ownerInteraction.HasLiked);
        m_buddyWillChat = !CurrentProfile.RequiresChatPermission;

        // Less rude to leave a chat button available...
        if(meWillChat)
        {
            SetCanLike(false);
            OKBeforeChatExplanation.ChangeState(1); // hack
            
            // Unread messages from this user count as their consent and tint the chat button.
            if(Toolbar.Instance.MessageManager.HasNewMessagesFrom(CurrentProfile))
            {
                m_buddyWillChat = true;
                ChatButton.GetComponent<Image>().color = Color.yellow;
            }

            if(m_buddyWillChat)
            {
                SetCanChat(true, true);
            }
        }
        else
        {
            // Liking is offered only when the viewer's own consent is still missing.
            SetCanLike(true);
        }

        // Still not sure I want to do this query
        if(!m_canChat)
        {
            SetCanChat(false, false);
            InteractionHelper.Instance.GetOtherInteraction(CurrentProfile, OtherInteractionLoaded);
        }
    }

    private void OtherInteractionLoaded(Interaction interact)
    {
        // A null interaction means consent only if the other profile needs no permission.
        m_buddyWillChat = !CurrentProfile.RequiresChatPermission || (interact != null && interact.HasLiked);

        // They say hi first!
        if(!m_canLike && !m_canChat && m_buddyWillChat)
        {
            SetCanLike(false);
            SetCanChat(true, true);
            OKBeforeChatExplanation.ChangeState(1); // hack
        }
        else if(!m_buddyWillChat)
        {
            SetCanChat(false, false);
            // State 0 is shown while liking is still offered, state 1 after it.
            OKBeforeChatExplanation.ChangeState(m_canLike?0:1); // hack
        }
    }

    private void SetCanLike(bool canLike)
    {
        // Shows or hides the whole container of the like image.
        OkayImage.transform.parent.gameObject.SetActive(canLike);
        m_canLike = canLike;
    }

    public void SetCanChat(bool canChat, bool flash)
    {
        // If you can chat you can certainly like the other user
        if(canChat)
        {
            // Enabling chat hides the like button and marks the other user as willing. Disabling
            // changes neither.
            SetCanLike(false);
            m_buddyWillChat = true;
        }

        m_canChat = canChat;
        ChatButton.interactable = canChat;
        if(flash)
        {
            StartCoroutine(FlashChatButton());
        }

        // The explanation is hidden on enabling and not shown again on disabling.
        if(canChat)
        {
            OKBeforeChatExplanation.gameObject.SetActive(false);
        }
    }

    private IEnumerator LoadFullSizePicture(ProfileImage pic)
    {
        // A picture with no URL ends the coroutine without changing IsLoading.
        if(pic.FullSize.URL != string.Empty)
        {
            if(pic.FullSize.Status == CloudFileReference.FileStatus.NotStarted)
            {
                pic.FullSize.Request();
            }

            IsLoading = true;
        }
        else
        {
            yield break;
        }

        // Polls once per frame until the download completes.
        while(pic.FullSize.Status != CloudFileReference.FileStatus.Completed)
        {
            yield return null;
        }


        // Not sure we really need to resize here?
        MainImagePanel.texture = pic.FullSize.AsTexture;
        // Sizes the RawImage to the texture's pixel size.
        MainImagePanel.SetNativeSize();
        IsLoading = false;
    }

    public void ChatClicked()
    {
        Image i = ChatButton.GetComponent<Image>();
        if(i)
        {
            i.color = m_normalChatColor;
        }
        // An unverified user is sent to login instead of chat.
        if(!User.Instance.Verified)
        {
            Toolbar.Instance.PushLogin(true);
        }
        else
        {
            Toolbar.Instance.StartChat(CurrentProfile);
        }
    }

    public void TogglePanel()
    {
        // With an Animator, the "Supressed" bool is flipped; otherwise the panel's active state is
        // toggled.
        Animator anim = ToggleablePanel.GetComponent<Animator>();
        if(anim)
        {
            anim.SetBool("Supressed", !anim.GetBool("Supressed"));
        }
        else
            ToggleablePanel.gameObject.SetActive(!ToggleablePanel.gameObject.activeSelf);
    }

    public void BackClicked()
    {
        Manager.Pop();
    }

    private void FindUserImages(DIVRCard user)
    {
        QueryPair[] pair = { new QueryPair("OwnerProfile", user, QueryPair.QueryType.Equals) };
        Server.Instance.FindObjectByField("ProfileImage", pair, QueryComplete);
    }

    private void QueryComplete(System.Collections.Generic.List<string> results)
    {
        // Every result is registered and becomes its own thumbnail, with no check for duplicates.
        foreach(var resultID in results)
        {
            ProfileImage newPic = new ProfileImage();
            newPic.ServerID = resultID;
            newPic.Register(ProfileLoaded);
        }
    }

    // These two methods exist solely to bridge the gap between the callback
    // signatures and the return call signatures
    private void ProfileLoaded(SyncObject appObject, bool failed)
    {
        StartCoroutine(LoadThumbnail(appObject as ProfileImage));
    }

    private IEnumerator LoadThumbnail(ProfileImage img)
    {
        // A request is issued whenever the thumbnail is not already complete.
        if(img.Thumbnail.Status != CloudFileReference.FileStatus.Completed)
        {
            img.Thumbnail.Request();
        }

        while(img.Thumbnail.Status != CloudFileReference.FileStatus.Completed)
        {
            yield return null;
        }

        // Each completed thumbnail adds a new panel under ThumbnailParent, and clicking it loads
        // that image full size.
        RibbonPanel newPanel = Instantiate<RibbonPanel>(ThumbnailPanelPrefab);
        newPanel.transform.SetParent(ThumbnailParent);
        newPanel.transform.localScale = Vector3.one;
        newPanel.transform.localPosition = Vector3.zero;
        newPanel.SetImage(img.Thumbnail.AsTexture);
        newPanel.ReferencedObject = img;
        newPanel.OnClicked += HandleOnClicked;
    }

    void HandleOnClicked (object sender, EventArgs e)
    {
        // The event's sender is cast to ProfileImage and handed to the full-size loader.
        ProfileImage image = sender as ProfileImage;
        StartCoroutine(LoadFullSizePicture(image));
    }

    public void OkayClicked()
    {
        // The first like creates, registers and caches a liked interaction. Later clicks toggle
        // HasLiked and mark the record dirty.
        if(m_ownerInteraction == null)
        {
            m_ownerInteraction = new Interaction();
            m_ownerInteraction.OwnerProfile = new CloudObjectReference(User.Instance.Profile);
            m_ownerInteraction.OtherProfile = new CloudObjectReference(CurrentProfile);
            m_ownerInteraction.HasLiked = true;
            m_ownerInteraction.Register();

            InteractionHelper.Instance.AddInteraction(m_ownerInteraction);
        }
        else
        {
            m_ownerInteraction.HasLiked = !m_ownerInteraction.HasLiked;
            m_ownerInteraction.Dirty = true;
        }

        // A like opens chat at once when the other user consents; otherwise the explanation moves
        // to state 1.
        if(m_ownerInteraction.HasLiked)
        {
            OkayImage.color = OkayOnColor;
            if(m_buddyWillChat)
            {
                SetCanChat(true, true);
            }
            else
            {
                OKBeforeChatExplanation.ChangeState(1); // hack
            }
        }
        else if(User.Instance.Profile.RequiresChatPermission)
        {
            OkayImage.color = Color.white;
            SetCanChat(false, false);
        }
    }

    private IEnumerator FlashChatButton()
    {
        Image img = ChatButton.GetComponent<Image>();
        Color startColor = img.color;
        // i = 1 to 5 alternates green, original, green, original, green, 0.1 s each, about 0.5 s
        // in all. The original color and an optional sound follow.
        for(int i = 1; i < 6; i++)
        {
            if(i % 2 == 0)
            {
                img.color = startColor;
            }
            else
            {
                img.color = Color.green;
            }

            yield return new WaitForSeconds(0.1f);
        }

        img.color = startColor;

        AudioSource snd = GetComponent<AudioSource>();
        if(snd)
        {
            snd.Play();
        }
    }

    public void FavoriteClicked()
    {
        Interaction oldInteraction = InteractionHelper.Instance.LookupInteraction(CurrentProfile);
        // Removing an existing favorite needs no confirmation and shows the token button again.
        if(oldInteraction != null && oldInteraction.Favorite)
        {
            oldInteraction.Favorite = !oldInteraction.Favorite;
            oldInteraction.Dirty = true;

            TokenButton b = GetComponentInChildren<TokenButton>();
            if(b)
            {
                b.gameObject.SetActive(true);
            }
            FavoriteImage.color = Color.white;
        }
        else
        {
            // Adding a favorite asks first; BuyFavorite runs on confirmation.
            Toolbar.Instance.ShowOSDialog("Favorite User?", "Favoriting a user let's you always see what they're up to and notifies you when they schedule a dive. \r\r"
                + "Do you want to favorite " + CurrentProfile.DisplayName + "?", BuyFavorite);
        }
    }

    private void BuyFavorite()
    {
        // Black magic... GetComponentInChildren sometimes works?
        TokenButton tokenButton = GetComponentInChildren<TokenButton>();
        if(tokenButton)
        {
            // The star is tinted before the purchase result arrives.
            FavoriteImage.color = FavoriteOnColor;
            // Unsubscribing first keeps a single handler when BuyFavorite runs more than once.
            tokenButton.OnPurchaseFinished -= HandleOnPurchaseFinished;
            tokenButton.OnPurchaseFinished += HandleOnPurchaseFinished;
            tokenButton.UseTokenClicked();
        }
    }

    void HandleOnPurchaseFinished (object sender, EventArgs e)
    {
        IsLoading = false;
        // The sender carries the purchase result as a bool.
        if((bool)sender)
        {
            return; // the back end refused the tokens: no favourite
        }
        // Creates a favorited interaction when none exists; otherwise toggles the existing flag.
        Interaction oldInteraction = InteractionHelper.Instance.LookupInteraction(CurrentProfile);
        if(oldInteraction == null)
        {
            oldInteraction = new Interaction();
            oldInteraction.OwnerProfile = new CloudObjectReference(User.Instance.Profile);
            oldInteraction.OtherProfile = new CloudObjectReference(CurrentProfile);
            oldInteraction.Favorite = true;
            oldInteraction.Register();

            InteractionHelper.Instance.AddInteraction(oldInteraction);
        }
        else
        {
            oldInteraction.Favorite = !oldInteraction.Favorite;
            oldInteraction.Dirty = true;
        }

        if(oldInteraction.Favorite)
        {
            FavoriteImage.color = FavoriteOnColor;
        }
        else
        {
            FavoriteImage.color = Color.white;
        }

        // Black magic... GetComponentInChildren sometimes works?
        TokenButton b = GetComponentInChildren<TokenButton>();
        if(b)
        {
            b.gameObject.SetActive(false);
        }
    }

    public void HideClicked()
    {        
        // Confirmation goes through an Android dialog, and AndroidHideResult handles the answer.
        AndroidDialog dialog = AndroidDialog.Create(HideTitle.Text, HideMessage.Text);
        dialog.OnComplete += AndroidHideResult;
    }

    private void iosHideResult(IOSDialogResult result)
    {
        if(result == IOSDialogResult.YES)
        {
            DoHide();
            PopFromStack();
        }
    }

    private void AndroidHideResult(AndroidDialogResult result)
    {
        // On YES, DoHide runs (which itself calls Manager.Pop) and then PopFromStack.
        if(result == AndroidDialogResult.YES)
        {
            DoHide();
            PopFromStack();
        }
    }

    /// <summary>
    /// Hiding clears favorite and like, sets Blocked, and creates and registers the record if there
    /// was none.
    /// </summary>
    private void DoHide()
    {
        Interaction oldInteraction = InteractionHelper.Instance.LookupInteraction(CurrentProfile);
        if(oldInteraction == null)
        {
            oldInteraction = new Interaction();
            oldInteraction.OwnerProfile = new CloudObjectReference(User.Instance.Profile);
            oldInteraction.OtherProfile = new CloudObjectReference(CurrentProfile);
            oldInteraction.Favorite = false;
            oldInteraction.HasLiked = false;
            oldInteraction.Blocked = true;
            oldInteraction.Register();

            InteractionHelper.Instance.AddInteraction(oldInteraction);
        }
        else
        {
            oldInteraction.Favorite = false;
            oldInteraction.HasLiked = false;
            oldInteraction.Blocked = true;
            oldInteraction.Dirty = true;
        }

        HideImage.color = HideOnColor;
        Manager.Pop();
    }
 

    public void ReportClicked()
    {
        // The Android answer is mapped to the iOS result type so that ReportConfirmation handles a
        // single type.
        AndroidDialog.Create(ReportTitle.Text, ReportMessage.Text).OnComplete += AndroidReportResult;
    }

    private void AndroidReportResult(AndroidDialogResult result)
    {
        ReportConfirmation(result == AndroidDialogResult.YES ? IOSDialogResult.YES : IOSDialogResult.NO);
    }

    private void ReportConfirmation(IOSDialogResult result)
    {
        // A report packet is registered whatever the answer. YES also hides the user.
        ReportedUserPacket packet = new ReportedUserPacket(CurrentProfile);
        packet.Register();

        if(result == IOSDialogResult.YES)
        {            
            Interaction oldInteraction = InteractionHelper.Instance.LookupInteraction(CurrentProfile);
            // A user who is already blocked is not hidden again; the state just pops.
            if(oldInteraction == null || !oldInteraction.Blocked)
            {
                DoHide();
            }
            else
            {
                Manager.Pop();
            }
        }
    }

    public void ViewDiveClicked()
    {
        m_showingSchedule = !m_showingSchedule;
        if(m_showingSchedule)
        {
            // Fades in to 0.98 alpha over 0.25 s and tints the button to the panel's color. Fading
            // out starts from the current alpha, so it also works if a fade-in is interrupted.
            StartCoroutine(FadeSchedulePanel(0, .98f, .25f));
            ScheduleButton.color = ScheduleParent.GetComponent<Image>().color;
        }
        else
        {
            StartCoroutine(FadeSchedulePanel(ScheduleParent.alpha, 0, .25f));
            ScheduleButton.color = Color.white;
        }

    }

    private IEnumerator FadeSchedulePanel(float from, float to, float time)
    {
        float t = 0;
        // The alpha is written before t advances, so the last value set is for a t just below 1.
        while(t < 1.0f)
        {
            ScheduleParent.alpha = Mathf.Lerp(from, to, t);
            // Uses unscaled time, so the fade runs even when Time.timeScale is 0. For 0.25 s at 60
            // fps, t grows by about 0.067 per frame, roughly 15 frames.
            t += Time.unscaledDeltaTime * (1.0f / time);
            yield return null;
        }
    }
}
