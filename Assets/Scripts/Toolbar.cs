/*
 * Acts as the app's main UI stack and tab bar, reachable through the static Instance. Start
 * subscribes it to user status changes, refresh requests, message-manager events, purchases and
 * socket messages, and most of these lead to Refresh. Refresh reloads system messages, chats, the
 * visible screen and the token count. Starting a chat looks up an existing group by
 * ChatIdentifier, registers it, and then pushes a ChatWindow. Every Push, Pop and PopToDefault
 * recolors the tab buttons to match the new top state.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System;
using Parse;

public class Toolbar : UIManager
{
    /// <summary>
    /// Set in Awake, so other components can use it from their own Start.
    /// </summary>
    public static Toolbar Instance { get; private set; }
    public MessageManager MessageManager { get; set;}

    public UILoginState LoginPrefab;
    public ProfileEditor EditorPrefab;
    public ProfileViewer ViewerPrefab;
    public ImageViewer ImageViewerPrefab;
    public ChatWindow ChatWindowPrefab;
    public SettingsMenu SettingsMenuPrefab;
    public EditAccountWindow EditAccountPrefab;
    public SchedulerUI SchedulerPrefab;

    public UIState VerifyEmailPopup;
    public UIState BannedUserPopup;
    public SystemMessagePopup SystemMessagePrefab;
    public IAPMenu IAPMenuPrefab;
    public Text ChatCountText, TokenCountText;
    public Button ChatButton, StoreButton, SearchGridButton; 
    public Sprite[] Flags;
	public int FirstScubaFlag = 240;

    /// <summary>
    /// Written to the current Parse user's Version field on each verified status change.
    /// </summary>
    public const string DIVR_VERSION = "1.1.6";
    const string INFINITE_SYMBOL = "\u221e";

    /// <summary>
    /// Chat group in flight between StartChat and PreppedChatReady; a second StartChat before the
    /// first finishes overwrites it.
    /// </summary>
    private ChatGroup m_preppedChat = null;
    private AudioSource m_newMessageAudio = null;

    public delegate void DialogConfirmedCallback();
    /// <summary>
    /// Holds the YES callback of the OS dialog that is currently open; a later ShowOSDialog
    /// replaces it.
    /// </summary>
    private DialogConfirmedCallback m_dialogCB = null;

    #region Monobehaviour Overrides
    void Awake()
    {
        Instance = this;
    }

    protected override void Start()
    {
        base.Start();

        m_newMessageAudio = GetComponent<AudioSource>();

        User.Instance.OnUserStatusChanged += HandleOnUserStatusChanged;
        ChatPushManager.OnRefreshRequested += HandleOnRefreshRequested;

        MessageManager = GetComponent<MessageManager>();
        // The MessageManager component is optional; without it the three message handlers aren't
        // attached.
        if (MessageManager)
        {
            MessageManager.OnNewMessageRecieved += HandleOnNewMessageRecieved;
            MessageManager.OnChatGroupsLoaded += HandleOnChatGroupsLoaded;
            MessageManager.OnNoNewMessages += HandleOnNoNewMessages;
        }

        // Both store purchases and token receipts lead to the same inventory reload.
        StoreManager.Instance.OnItemPurchased += HandleOnItemPurchased;
        TokenReceipt.OnPurchaseComplete += HandleOnItemPurchased;

        SocketManager.Instance.OnNewMessage += HandleOnMessageReceived;
    }
    #endregion

    void HandleOnChatGroupsLoaded (object sender, EventArgs e)
    {
    }

    void HandleOnUserStatusChanged (object sender, EventArgs e)
    {
        // A new verified user goes to the profile editor. An existing verified user is either
        // shown the ban popup or has chats loaded and a forced refresh. An unverified status
        // change does nothing.
        if(User.Instance.NewUser && User.Instance.Verified)
        {
            // Clear the stack first so the editor sits directly above the default screen.
            PopToDefault();
            Push(EditorPrefab);
            ParseUser.CurrentUser["Version"] = DIVR_VERSION;
            // The save isn't awaited; the version write finishes in the background.
            ParseUser.CurrentUser.SaveAsync();
        }
        else if(User.Instance.Verified && User.Instance.Profile.Banned)
        {
            Push(BannedUserPopup);
        }
        else if(User.Instance.Verified)
        {
            MessageManager.FindGroups();
            Refresh(true);
            ParseUser.CurrentUser["Version"] = DIVR_VERSION;
            ParseUser.CurrentUser.SaveAsync();
        }
    }

    public void EditProfile()
    {
        if(User.Instance.Verified)
        {
            Push(EditorPrefab);
        }
        else
        {
            PushLogin(true);
        }
    }

    public void ShowMenu()
    {
        Push(SettingsMenuPrefab, false);
    }

    public void ViewProfile(DIVRCard user)
    {
        ProfileViewer viewer = Push(ViewerPrefab) as ProfileViewer;
        viewer.SetUser(user);
    }

    public void SearchForUsers()
    {
        PopToDefault();
    }

    public void PushLogin(bool askFirst)
    {
        // Verified users get nothing. With askFirst set, the login screen is pushed only after YES
        // on the confirm dialog.
        if(!User.Instance.Verified)
        {
            if(askFirst)
            {
                ShowOSDialog("Account Required", "This action requires you to be logged in to view. \r\n\r\nDo you want to create an account (it only takes a minute)?", ConfirmNewLogin);
            }
            else
            {
                Push(LoginPrefab);
            }
        }
    }

    private void ConfirmNewLogin()
    {
        Push(LoginPrefab);
    }

    public ImageViewer PushImageViewer(Texture2D image)
    {
        // Instantiated directly rather than pushed, so it is not on the UI stack and doesn't
        // recolor the tab buttons.
        ImageViewer viewer = GameObject.Instantiate(ImageViewerPrefab);
        viewer.Image = image;
        return viewer;
    }

    public void StartChat(DIVRCard other)
    {
        if(!User.Instance.Verified)
        {
            PushLogin(false);
            return;
        }

        // Chatting with oneself is only logged; the chat still proceeds with the same profile
        // twice.
        if(User.Instance.Profile.ServerID == other.ServerID)
        {
            Debug.LogError("SAME PERSON ADDED TO CHAT!!");
        }

        DIVRCard[] profiles = new DIVRCard[2];
        // The current user is always the first participant.
        profiles[0] = User.Instance.Profile;
        profiles[1] = other;
        StartChat(profiles);
    } 

    public void StartChat(DIVRCard[] profiles)
    {
        ChatGroup group = new ChatGroup();
        List<PublicUserData> usersList = new List<PublicUserData>();
        usersList.AddRange(profiles);
        group.Participants = usersList;
        m_preppedChat = group;

        // Search for an existing group with the same ChatIdentifier so that a match can be reused.
        QueryPair qp = new QueryPair("ChatIdentifier", group.ChatIdentifier, QueryPair.QueryType.Equals);
        Server.Instance.FindObjectByField(group.ServerClassName, qp, ChatGroupQueryComplete);
    }

    private void ChatGroupQueryComplete(List<string> results)
    {
        // Covers a callback that arrives after m_preppedChat was cleared; a blank group is
        // registered in that case.
        if(m_preppedChat == null)
        {
            m_preppedChat = new ChatGroup();
        }

        // When several groups match, only the first ID is used; with no match the group registers
        // without a ServerID.
        if(results.Count > 0)
        {
            m_preppedChat.ServerID = results[0];
        }

        m_preppedChat.Register(PreppedChatReady);
    }

    private void PreppedChatReady(SyncObject appObject, bool failed)
    {
        if(failed)
        {
            Debug.LogError("Error starting chat");
            AndroidMessage.Create("Network Error", "An error occured trying to start your chat session. Please try again later.");
            return;
        }

        Debug.LogError("Starting chat");
        ChatWindow window = Push(ChatWindowPrefab) as ChatWindow;
        window.Group = appObject as ChatGroup;
        // Cleared only on success; after a failure the stale group stays until the next StartChat
        // overwrites it.
        m_preppedChat = null;
    }

    public void Refresh(bool force = false)
    {
        // System messages are searched on every verified refresh, so each unread one pops up again
        // until it is marked read.
        if(User.Instance.Verified)
        {
            RunSystemMessageSearch();
        }

        if(User.Instance.Verified && MessageManager != null)
        {
            MessageManager.Refresh();
        }
        // Only the state on top is refreshed, and force reaches only the search grid.
        if(CurrentState is SearchGrid)
        {
            (CurrentState as SearchGrid).Refresh(force);
        }
        if(CurrentState is ChatWindow)
        {
            (CurrentState as ChatWindow).Group.RetrieveNewMessages();
        }

        // Tokens refresh whether or not the user is verified; RefreshTokens checks its own
        // conditions.
        RefreshTokens();
    }

    void HandleOnMessageReceived (object sender, EventArgs e)
    {
        Refresh();
    }

    public void RefreshTokens()
    {
        // An unknown account state or a missing inventory skips the fetch.
        if(User.Instance != null && User.Instance.UserData != null && User.Instance.State != CloudUser.AccountState.Unknown && User.Instance.UserData.IAP != null)
        {
            User.Instance.UserData.IAP.RefreshDataFromServer(PurchaseUpdated);
        }
    }

    void HandleOnItemPurchased (object sender, EventArgs e)
    {
        User.Instance.UserData.IAP.RefreshDataFromServer(PurchaseUpdated);
    }

    private void PurchaseUpdated(SyncObject appObject, bool failed)
    {
        if(failed)
        {
            Debug.LogError("Purchase record check failed");
        }
        // The ad-free flag is copied even when the fetch failed, using whatever inventory values
        // are already loaded.
        BelmelorAdManager.Instance.AdFree = User.Instance.UserData.IAP.AdFree;

        string count = User.Instance.UserData.IAP.Coins.ToString();
        // Flash only when the shown count changes to a non-zero value. For example, 3 to 5
        // flashes, but 5 to 0 doesn't.
        if(TokenCountText.text != count && count != string.Empty && count != "0")
        {
            StartCoroutine(FlashToken());
        }
        TokenCountText.text = count;
    }

    IEnumerator FlashToken()
    {
        // Toggles the parent Image between yellow and its starting color every 0.2 s for about one
        // second, then restores the starting color.
        Image img = TokenCountText.GetComponentInParent<Image>();
        if(img)
        {
            float flashTime = 1.0f;
            Color startColor = img.color;
            bool normal = true;
            while(flashTime > 0.0f)
            {
                if(normal)
                {
                    img.color = Color.yellow;
                }
                else
                {
                    img.color = startColor;
                }
                normal = !normal;
                yield return new WaitForSeconds(0.2f);
                flashTime -= 0.2f;
            }
            img.color = startColor;
        }

    }

    public void SearchWindowClicked()
    {
        bool changeSearch = false;
        // Leaving the Messages view switches the grid to Local search and reloads it after
        // popping. A grid already in another mode isn't reloaded.
        if((DefaultInstance as SearchGrid).CurrentSearch == SearchGrid.SearchType.Messages)
        {
            (DefaultInstance as SearchGrid).CurrentSearch = SearchGrid.SearchType.Local;
            changeSearch = true;       
        }

        PopToDefault();

        if(changeSearch)
        {
            (DefaultInstance as SearchGrid).Refresh();
        }
    }

    public void MessageWindowClicked()
    {
        (DefaultInstance as SearchGrid).CurrentSearch = SearchGrid.SearchType.Messages;

        PopToDefault();
        Refresh();
    }

    public void IAPWindowClicked()
    {
        if(!User.Instance.Verified)
        {
            Toolbar.Instance.PushLogin(true);
        }
        else
        {
            Push(IAPMenuPrefab);
        }
    }

    private void HandleOnRefreshRequested (object sender, EventArgs e)
    {
        Refresh(); 
    }

    #region Email Verification
    public void PushEmailVerificationPopup()
    {
        EditAccountWindow window = Push(EditAccountPrefab) as EditAccountWindow;
        window.DisableEmailPassword();
    }
    #endregion

    private void HandleOnNewMessageRecieved (object sender, EventArgs e)
    {
        (sender as ChatGroup).RetrieveNewMessages(MessageManager);
        ChatCountText.text = MessageManager.UnreadSenders.Count.ToString();
        if(m_newMessageAudio)
        {
            m_newMessageAudio.Play();
        }
    }

    private void HandleOnNoNewMessages (object sender, EventArgs e)
    {
        ChatCountText.text = MessageManager.UnreadSenders.Count.ToString();
    }

    private void RunSystemMessageSearch()
    {
        // Matches messages for this profile that are unread and expire at or after the current UTC
        // time.
        QueryPair[] matching = new QueryPair[3];
        matching[0] = new QueryPair("Receiver", User.Instance.Profile);
        matching[1] = new QueryPair("Read", false);
        matching[2] = new QueryPair("Expires", System.DateTime.UtcNow, QueryPair.QueryType.GreaterOrEqual);
        Server.Instance.FindObjectByField("SystemMessage", matching, SystemMsgQueryComplete);
    }

    private void SystemMsgQueryComplete(List<string> results)
    {
        // Each result loads separately, so several unread messages push several popups; an empty
        // list does nothing.
        foreach(string serverID in results)
        {
            SystemMessage message = new SystemMessage();
            message.ServerID = serverID;
            message.Register(SysMsgLoaded);
        }
    }

    private void SysMsgLoaded(SyncObject appObject, bool failed)
    {
        if(failed)
        {
            Debug.LogError("System message failed to load");
            return;
        }

        SystemMessage message = appObject as SystemMessage;
        SystemMessagePopup popup = Push(SystemMessagePrefab) as SystemMessagePopup;
        // Without a link the popup shows plain text.
        if(message.Link == string.Empty)
        {
            popup.SetText(message.Message);
        }
        else
        {
            popup.SetTextAndLink(message.Message, message.Link);
        }
        // Marked read once shown, so the next search skips it.
        message.MarkAsRead();
    }

    public SystemMessagePopup ShowAppMessage(string message)
    {
        SystemMessagePopup popup = Push(SystemMessagePrefab) as SystemMessagePopup;
        popup.SetText(message);
        return popup;
    }

    public void ShowOSMessage(string title, string message)
    {
        AndroidMessage.Create(title, message);
    }

    public void ShowOSDialog(string title, string message, DialogConfirmedCallback cb)
    {
        m_dialogCB = cb;
        // Only an Android dialog is created here; YES runs the stored m_dialogCB.
        AndroidDialog dialog = AndroidDialog.Create(title, message);
        dialog.OnComplete += AndroidResult;
    }

    void IOSResult(IOSDialogResult result)
    {
        if(result == IOSDialogResult.YES)
        {
            m_dialogCB();
        }
    }

    void AndroidResult(AndroidDialogResult result)
    {
        if(result == AndroidDialogResult.YES)
        {
            m_dialogCB();
        }
    }

    public void PushScheduler()
    {
        if(User.Instance.Verified)
        {
            Push(SchedulerPrefab);
        }
        else
        {
            PushLogin(true);
        }
    }

    public override void PopToDefault()
    {
        // Each stack change below ends by recoloring the tab buttons to match the new top state.
        base.PopToDefault();
        UpdateButtonColors();
    }

    public override UIState Pop()
    {
        UIState toReturn = base.Pop();
        UpdateButtonColors();
        return toReturn;
    }

    public override UIState Push(UIState newState, bool instantiate)
    {
        UIState toReturn = base.Push(newState, instantiate);
        UpdateButtonColors();
        return toReturn;
    }

    private void UpdateButtonColors()
    {
        // All three buttons reset to normal, then at most one is highlighted. Chat lights up for
        // the Messages grid, search for any other grid mode, and store for the IAP menu; any other
        // state highlights none.
        ChatButton.GetComponent<Image>().color = ChatButton.colors.normalColor;
        StoreButton.GetComponent<Image>().color = StoreButton.colors.normalColor;
        SearchGridButton.GetComponent<Image>().color = SearchGridButton.colors.normalColor;
        if(CurrentState is SearchGrid)
        {
            SearchGrid sg = CurrentState as SearchGrid;
            if(sg.CurrentSearch == SearchGrid.SearchType.Messages)
            {
                ChatButton.GetComponent<Image>().color = ChatButton.colors.highlightedColor;
            }
            else
            {
                SearchGridButton.GetComponent<Image>().color = SearchGridButton.colors.highlightedColor;
            }
        }
        else if(CurrentState is IAPMenu)
        {
            StoreButton.GetComponent<Image>().color = StoreButton.colors.highlightedColor;
        }
    }

    public void HandleVerifyOnClosed (object sender, EventArgs e)
    {
        EditAccountWindow window = Push(EditAccountPrefab) as EditAccountWindow;
        window.DisableEmailPassword();
    }
}
