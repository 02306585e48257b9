/*
 * Drives a chat screen for one ChatGroup: it turns the group's message packets into TextNode
 * bubbles, stacks them in a scrolling panel, and sends typed text and picked photos back through
 * the group. Assigning Group starts message loading and hooks the loaded and new-message events.
 * Each packet then passes through a coroutine that waits for the sender's card and any image
 * before a bubble is made. Bubbles live in m_nodeList keyed by MessageID, which blocks duplicates
 * and sets the stacking order RefreshView uses. Showing or hiding the screen re-hooks or unhooks
 * the group and input events and handles ad spacing and interstitials.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using Parse;

public class ChatWindow : UIState {
	public RectTransform	MainPanel;
	public RectTransform	NodeParent;
	public TextNode			UserTextNode;
	public TextNode			OtherTextNode;
	public Text				UserText;
	public ImageSender		ImageSenderPrefab;
	public TokenButton		SaveMessageButton;
	
	private ExpandingTextInput m_expandableInput;
	private ChatGroup m_group = null;
	/// <summary>
	/// Keyed by MessageID and kept in ascending key order. RefreshView reverses it, so the highest
	/// ID is placed first, at the lowest offset.
	/// </summary>
	private SortedList<long, TextNode> m_nodeList = new SortedList<long, TextNode>( );
	/// <summary>
	/// Guards the one-time 90-unit Padding increase so that repeated unsuppression doesn't stack
	/// it.
	/// </summary>
	private bool m_adPadding = false;

	/// <summary>
	/// Vertical gap added around each bubble in RefreshView. It becomes 260 once the ad increase
	/// applies.
	/// </summary>
	public float 			Padding = 170;
	
	private void Start( ) 
	{
		SaveMessageButton.OnPurchaseFinished += HandleOnPurchaseFinished;
	}

	/// <summary>
	/// The sender carries a bool, and when it is true the handler returns with no change. Otherwise
	/// it refreshes the group from the server, hides the save button, puts the localized text into
	/// the input and submits it as a message.
	/// </summary>
	private void HandleOnPurchaseFinished (object sender, System.EventArgs e)
	{
		bool pass = (bool)sender;
		if ( pass )
			return;

		// we saved it!
		(Group as SyncObject).RefreshDataFromServer( null );
		SaveMessageButton.gameObject.SetActive( false );
		var ls = GetComponent<LocalizedString>( );
		UserText.text = ls.Text;

		SubmitText( );
	}

	protected override void OnUnsupressed( )
	{
		base.OnUnsupressed( );

		if ( Group != null ) {
			Group.ActiveChatSession = true;
			m_group.OnMessagesLoaded -= HandleOnMessagesLoaded; // once, if the setter added them already
			m_group.OnNewMessage -= HandleOnNewMessage;
			m_group.OnMessagesLoaded += HandleOnMessagesLoaded;
			m_group.OnNewMessage += HandleOnNewMessage;
		}

		// The same remove-then-add pattern keeps exactly one handler per input event across
		// repeated unsuppression. Keyboard open and close both re-run the layout, because the
		// keyboard height feeds RefreshView.
		m_expandableInput = UserText.GetComponentInParent<ExpandingTextInput>( );
		if ( m_expandableInput ) {
			m_expandableInput.OnTextSubmitted -= HandleOnTextSubmitted;
			m_expandableInput.OnKeyboardOpened -= HandleOnKeyboardStateChanged;
			m_expandableInput.OnKeyboardClosed -= HandleOnKeyboardStateChanged;
			m_expandableInput.OnTextSubmitted += HandleOnTextSubmitted;
			m_expandableInput.OnKeyboardOpened += HandleOnKeyboardStateChanged;
			m_expandableInput.OnKeyboardClosed += HandleOnKeyboardStateChanged;
		}

		// Ad-free users get the panel at y 0. Others get 90 added to Padding, only once, to leave
		// room for ads.
		if (BelmelorAdManager.Instance.AdFree)
			MainPanel.anchoredPosition = new Vector2(MainPanel.anchoredPosition.x, 0.0f);
		else if ( !m_adPadding ) {
			m_adPadding = true;
			Padding += 90.0f;
		}

	}

	void HandleOnKeyboardStateChanged (object sender, System.EventArgs e)
	{
		RefreshView( );
	}

	/// <summary>
	/// Undoes OnUnsupressed: clears the active-session flag, unhooks the group and input handlers
	/// and hides any open keyboard.
	/// </summary>
	protected override void OnSupression( )
	{
		base.OnSupression( );
		if ( Group != null ) {
			Group.ActiveChatSession = false;
			m_group.OnMessagesLoaded -= HandleOnMessagesLoaded;
			m_group.OnNewMessage -= HandleOnNewMessage;
			if ( m_expandableInput ) {
				m_expandableInput.OnTextSubmitted -= HandleOnTextSubmitted;
			}
		}

		m_expandableInput = UserText.GetComponentInParent<ExpandingTextInput>( );
		if ( m_expandableInput ) {
			m_expandableInput.OnTextSubmitted -= HandleOnTextSubmitted;
			m_expandableInput.OnKeyboardOpened -= HandleOnKeyboardStateChanged;
			m_expandableInput.OnKeyboardClosed -= HandleOnKeyboardStateChanged;
			if ( m_expandableInput.KeyboardInstance != null && m_expandableInput.KeyboardInstance.active )
				m_expandableInput.KeyboardInstance.active = false;
		}

		// ChatAdOdds from remote config acts as a probability. With 0.25, Random.Range falls below
		// it about a quarter of the time and an interstitial shows; with 0 one never shows.
		float adRoll = 0.0f;
		ParseConfig.CurrentConfig.TryGetValue<float>( "ChatAdOdds", out adRoll );
		if ( Random.Range( 0.0f, 1.0f ) < adRoll ) {
			BelmelorAdManager.Instance.ShowInterstitial( );
		}
	}

	private void OnDestroy( )
	{
		foreach ( var node in m_nodeList.Values ) {
			Destroy( node.gameObject );
		}
		m_nodeList.Clear( );
	}

	void HandleOnTextSubmitted (object sender, System.EventArgs e)
	{
		Debug.Log( "GOT TEXT" );
		SubmitText( );
	}



	// send button pressed
	public void SubmitText( )
	{
		// Empty input sends nothing. A null packet logs an error and leaves the input as typed.
		// Otherwise a bubble tracks the packet, and AddNode clears the input.
		if ( UserText.text != string.Empty ) {
			Debug.Log( "CHAT: Prepping message" );
			// put the text node out there
			var packet = Group.SendMessage( User.Instance.Profile, UserText.text );
			if ( packet != null )
				AddMessageFromSelf( UserText.text, packet );
			else
				Debug.LogError( "No one to send the message to?" );
		}
	}

	/// <summary>
	/// Subscribes ImagePickedAndroid before opening the source dialog. The handler removes itself
	/// after one pick result, so each click adds one subscription.
	/// </summary>
	public void SendPicClicked( )
	{

		// Add event handler (Signature is the same)
		AndroidCamera.instance.OnImagePicked += ImagePickedAndroid;
		
		// create dialog with buttons, 1-4 buttons works well
		AndroidDialog dialog = AndroidDialog.Create(string.Empty, "Image Source?", "Take Photo", "Choose Existing Photo");
		dialog.OnComplete += PopupCompleteAndroid;
	}


	/// <summary>
	/// iOS counterpart of the source choice: YES takes a camera photo, and any other result opens
	/// the album.
	/// </summary>
	private void PopupComplete(IOSDialogResult result ) 
	{
		if (result == IOSDialogResult.YES) {
			ISN_Singleton<IOSCamera>.instance.GetImageFromCamera();
		} else {
			ISN_Singleton<IOSCamera>.instance.GetImageFromAlbum ();
		}
	}
	
	private void PopupCompleteAndroid(AndroidDialogResult result) {

		// YES opens the camera, and any other result opens the gallery.
		if (result == AndroidDialogResult.YES) {
			// Get Photo
			
			AndroidCamera.instance.GetImageFromCamera();
			
			
		} else {
			// Get Photo
			
			AndroidCamera.instance.GetImageFromGallery();

		}

	}

	// android naitive picker
	private void ImagePickedAndroid(AndroidImagePickResult result) {
		AndroidCamera.instance.OnImagePicked -= ImagePickedAndroid;
		
		// result.Error description returns cancellation or some other error
		// true pick success
		if(result.IsSucceeded) {
			// A successful pick pushes an ImageSender screen holding the picture. Its Result
			// callback, SendImage, decides whether the picture is sent.
			var ImgSend = Manager.Push( ImageSenderPrefab ) as ImageSender;
			ImgSend.Image = result.image;
			ImgSend.Result = SendImage;
		}
	}
	
	// IOS pciker call back
	private void ImagePickedIOS(IOSImagePickResult result)  {
		ISN_Singleton<IOSCamera>.instance.OnImagePicked -= ImagePickedIOS;
		
		
		// result.Error description returns cancellation or some other error
		// true pick success
		if(result.IsSucceeded) {
			var ImgSend = Manager.Push( ImageSenderPrefab ) as ImageSender;
			ImgSend.Image = result.image;
			ImgSend.Result = SendImage;
		}
	}

	/// <summary>
	/// When shouldSend is false the image is dropped. Otherwise the group sends it and a bubble
	/// tracks the returned packet.
	/// </summary>
	void SendImage ( bool shouldSend, Texture2D image )
	{
		if ( shouldSend ) {
			MessagePacket packet = Group.SendMessage( User.Instance.Profile, image );		
			AddImageFromSelf( image, packet );
		}
	}

	/// <summary>
	/// Adds the image from self.
	/// </summary>
	/// <param name="image">Image.</param>
	/// <param name="monitoredPacket">Monitored packet.</param>
	public void AddImageFromSelf( Texture2D image, MessagePacket monitoredPacket )
	{
		// Duplicate MessageIDs are skipped before instantiating, so repeated load and new-message
		// events for one packet produce a single bubble.
		if ( m_nodeList.ContainsKey( monitoredPacket.MessageID ) )
			return;
		var nextN = Instantiate<TextNode>( UserTextNode );
		nextN.Image = image;
		nextN.TrackPacket( monitoredPacket );
		nextN.MessageID = monitoredPacket.MessageID;
		AddNode( nextN );
	}

	/// <summary>
	/// Adds the message from self.
	/// </summary>
	/// <param name="message">Message.</param>
	/// <param name="monitoredPacket">Monitored packet.</param>
	public void AddMessageFromSelf( string message, MessagePacket monitoredPacket )
	{
		if ( m_nodeList.ContainsKey( monitoredPacket.MessageID ) )
			return;
		var nextN = Instantiate<TextNode>( UserTextNode );
		nextN.Text = message;
		nextN.TrackPacket( monitoredPacket );
		nextN.MessageID = monitoredPacket.MessageID;
		AddNode( nextN );
	}

	/// <summary>
	/// Adds the message from other.
	/// </summary>
	/// <param name="avatarName">Avatar name.</param>
	/// <param name="packet">Packet.</param>
	public void AddMessageFromOther( string avatarName, MessagePacket packet )
	{	
		// An unread packet that is not mid-sync is marked read, flagged dirty for fast sync and
		// acknowledged over the socket. This runs before the duplicate check, so it happens even
		// when the bubble already exists.
		if ( packet.Read == false && packet.Syncing == false ) {
			Debug.Log("PACKET DEBUG: Setting read to true for " + packet.Message);
			packet.Read = true;
			packet.Dirty = true;
			packet.FastSync = true;
			SocketManager.Instance.SendReadReceipt(packet.Sender.ServerID, packet.ServerID);
		}
		if ( m_nodeList.ContainsKey( packet.MessageID ) )
			return;
		var nextN = Instantiate<TextNode>( OtherTextNode ) as AppTextNode;
		nextN.SetPacket( packet );
		nextN.Text = packet.Message;
		// Only packets with an image URL get a texture; the text is set either way.
		if ( packet.Image.URL != string.Empty ) {
			nextN.Image = packet.Image.AsTexture;
		}
		nextN.MessageID = packet.MessageID;
		AddNode( nextN );
	}
	
	/// <summary>
	/// Second duplicate guard: a node whose ID is already listed is destroyed rather than added.
	/// Otherwise it is parented, reset to zero position and unit scale, and given a zero width
	/// delta relative to its anchors. The input text is cleared for every added node, including
	/// nodes from others.
	/// </summary>
	private void AddNode( TextNode userNode )
	{
		if ( m_nodeList.ContainsKey( userNode.MessageID ) ) {
			Destroy( userNode.gameObject );
			return;
		}
		userNode.transform.SetParent( NodeParent );
		UserText.text = string.Empty;
		userNode.transform.localPosition = Vector3.zero;
		userNode.transform.localScale = Vector3.one;
		( userNode.transform as RectTransform).sizeDelta = new Vector2( 0, ( userNode.transform as RectTransform).sizeDelta.y );
		m_nodeList.Add( userNode.MessageID, userNode);
		RefreshView( );
	}
	
	/// <summary>
	/// Stacks bubbles upward from the input box height. With an input 40 high, no keyboard, Padding
	/// 170 and two bubbles 100 high, the start is 44. The highest-ID bubble sits at 44+170+50 =
	/// 264, bringing the total to 314. The next sits at 314+220 = 534, bringing the total to 584.
	/// With the keyboard up, its height plus the first bubble's height and Padding are added before
	/// stacking. The content height becomes the larger of the current panel height and the total,
	/// so it never shrinks.
	/// </summary>
	public void RefreshView( )
	{
		var currPadd = ( UserText.transform as RectTransform ).rect.height * 1.1f + ( TouchScreenKeyboard.area.height );
		List<TextNode> reverseList = new List<TextNode>( );
		reverseList.AddRange( m_nodeList.Values );
		reverseList.Reverse( );
		if ( reverseList.Count > 0 ) {
			if ( TouchScreenKeyboard.area.height > 0 )
				currPadd += reverseList[0].Height + Padding;
		}
		foreach ( var node in reverseList ) {
			(node.transform as RectTransform).anchoredPosition = Vector2.zero;
			node.transform.localPosition = new Vector3( node.transform.localPosition.x, currPadd + Padding + 50.0f );
			currPadd += node.Height + Padding;
		}

		currPadd = Mathf.Max( NodeParent.rect.height, currPadd );
		NodeParent.SetSizeWithCurrentAnchors( RectTransform.Axis.Vertical, currPadd );
	}

	// Group will set up all of our other messages, etc
	public ChatGroup Group {
		get { return m_group; }
		// Moves the event hooks from the old group to the new one. A saved group hides the save
		// button; any other value, null included, is handed to the button. A null group stops
		// before loading messages.
		set {
			if ( m_group != null ) {
				m_group.OnMessagesLoaded -= HandleOnMessagesLoaded;
				m_group.OnNewMessage -= HandleOnNewMessage;
			}
			m_group = value;

			if ( m_group != null && m_group.Saved ) {
				SaveMessageButton.gameObject.SetActive( false );
			} else {
				SaveMessageButton.SavedGroup = value;
			}

			if ( value == null )
				return;

			m_group.LoadAllMessages( );
			m_group.OnMessagesLoaded += HandleOnMessagesLoaded;
			m_group.OnNewMessage += HandleOnNewMessage;
			m_group.ActiveChatSession = true;
		}
	}

	void HandleOnMessagesLoaded (object sender, System.EventArgs e)
	{
		StartCoroutine( DoStartProcessingMessages( ) );
	}

	/// <summary>
	/// Snapshots Packets with ToArray and processes them one at a time, each waiting for the
	/// previous coroutine to finish. Bubbles are therefore added in packet order, and changes to
	/// the list during the waits don't affect the loop.
	/// </summary>
	IEnumerator DoStartProcessingMessages( )
	{
		var pcks = m_group.Packets.ToArray( );
		foreach ( var pkt in pcks ) {
			Debug.Log( "MESSAGE LOADED: " + pkt.Message );
			yield return StartCoroutine( DoProcessMessage( pkt ) );
		}
	}

	void HandleOnNewMessage (object sender, System.EventArgs e)
	{
		// The sender is the new MessagePacket. The save button is also hidden once the group
		// becomes saved.
		StartCoroutine( DoProcessMessage( sender as MessagePacket ) );
		if ( m_group.Saved && SaveMessageButton.gameObject.activeSelf ) {
			SaveMessageButton.gameObject.SetActive( false );
		}
	}

	/// <summary>
	/// Ignores packets from other groups and waits frame by frame while the sender's card syncs. It
	/// then requests the image if none was requested and waits until its status is Completed.
	/// Finally it builds a self or other bubble.
	/// </summary>
	IEnumerator DoProcessMessage( MessagePacket packet )
	{
		if ( packet.ChatGroup.ServerID != Group.ServerID) {
			Debug.Log( "WINDOW: Msg not for this group id '" + Group.ServerID + "'");
			yield break;
		}

		var senderStatus = packet.Sender.AppObject as DIVRCard;
		if ( senderStatus.Syncing )
			Debug.Log( "WINDOW: Waiting for sender status " + senderStatus.ServerID );
		while ( senderStatus.Syncing )
			yield return null;

		Debug.Log( "WINDOW: Sender is loaded" );
		bool isFilePacket = false;
		if ( !string.IsNullOrEmpty( packet.Image.URL ) ) {
			Debug.Log( "WINDOW: Loading file" );
			if ( packet.Image.Status == CloudFileReference.FileStatus.None )
				packet.Image.Request( );
			while ( packet.Image.Status != CloudFileReference.FileStatus.Completed )
				yield return null;
			isFilePacket = true;
			Debug.Log( "Image downloaded" );
		}

		if ( packet.SentFromThisUser ) {
			if ( isFilePacket ) {
				AddImageFromSelf( packet.Image.AsTexture, packet );
			} else {
				AddMessageFromSelf( packet.Message, packet );
			}
		} else {
			AddMessageFromOther( string.Empty, packet );
		}
	}

	public void BackClicked( )
	{
		Manager.Pop( );
	}
}
