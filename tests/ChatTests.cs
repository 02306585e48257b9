/*
 * End-to-end tests of one-to-one chat between the logged-in diver and a second diver whose side is
 * simulated. MakeDiver builds a complete diver through Admin calls, and OtherOnline gives that
 * diver a live messenger that records what it hears and answers pings. OpenChat walks the same
 * path a user takes: card, then profile viewer, then ChatWindow. PostFromOther writes a
 * MessagePacket row as if the other diver sent it and can also send the channel note that tells
 * the app to fetch it. Each test then checks both the window's nodes and status texts and the
 * stored rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Realtime.Messaging;
using UnityEngine;
using Xunit;

public class ChatTests : AppTest
{
    // A diver made through the back end: verified _User, its card, picture and inventory rows
    private class Diver
    {
        /// <summary>
        /// ProfileId is the objectId of the PublicUserData row; it also serves as the realtime
        /// channel name, since OtherOnline subscribes to it and PostFromOther sends to the
        /// logged-in profile's ServerID.
        /// </summary>
        public string Email, ProfileId;
        /// <summary>
        /// Each diver gets its own messenger, so the simulated diver can receive on its own channel
        /// independently of the app under test.
        /// </summary>
        public RealtimeMessenger Messenger = new RealtimeMessenger();
        /// <summary>
        /// Every message received on the diver's channel is appended in arrival order; tests assert
        /// receipts and notes against this list.
        /// </summary>
        public List<string> Heard = new List<string>();
    }

    /// <summary>
    /// The rows are created in dependency order. Picture, presence and inventory come first because
    /// PublicUserData points at the first two. The final PUT then links the user to its
    /// PublicUserData and its inventory, which needs both objectIds. The user is created with
    /// Verified set, so LogIn(Diver) can assert it.
    /// </summary>
    private static Diver MakeDiver(string name)
    {
        var d = new Diver { Email = NewEmail() };
        string user = (string)Admin(HttpMethod.Post, "/users", new { username = d.Email, email = d.Email, password = "secret1", Verified = true })["objectId"];
        string pic = (string)Admin(HttpMethod.Post, "/classes/ProfileImage", new { })["objectId"];
        string presence = (string)Admin(HttpMethod.Post, "/classes/GeoPresence", new { Current = false })["objectId"];
        string inventory = (string)Admin(HttpMethod.Post, "/classes/UserInventory", new { Coins = 5 })["objectId"];
        d.ProfileId = (string)Admin(HttpMethod.Post, "/classes/PublicUserData", new { DisplayName = name, ProfilePic = Pointer("ProfileImage", pic), Presence = Pointer("GeoPresence", presence) })["objectId"];
        Admin(HttpMethod.Put, "/users/" + user, new { PublicData = Pointer("PublicUserData", d.ProfileId), Inventory = Pointer("UserInventory", inventory) });
        return d;
    }

    // The other diver's side: a messenger on its channel that answers pings
    private static Diver OtherOnline()
    {
        Diver d = MakeDiver("Bo");
        // The handler is attached before Connect and Subscribe, so nothing delivered once the
        // subscription exists can be missed.
        d.Messenger.OnMessage += (channel, message) =>
        {
            d.Heard.Add(message);
            // A ping carries the asker's channel after the five-character "ping;" prefix. For
            // example, "ping;abc" makes this diver send "ACK;" plus its own ProfileId on channel
            // "abc".
            if (message.StartsWith("ping;"))
            {
                d.Messenger.Send(message.Substring(5), "ACK;" + d.ProfileId);
            }
        };
        d.Messenger.Connect();
        d.Messenger.Subscribe(d.ProfileId);
        return d;
    }

    /// <summary>
    /// This wraps the base LogIn(string) for a diver made by MakeDiver. The verified check holds
    /// only because MakeDiver created the user with Verified set.
    /// </summary>
    private void LogIn(Diver d)
    {
        StartApp();
        LogIn(d.Email);
        Assert.True(User.Instance.PrivateData.Verified);
    }

    /// <summary>
    /// The card is loaded and registered first, and the method waits until it stops syncing before
    /// ViewProfile. Once the chat window appears, it waits until the group has a ServerID and has
    /// finished syncing, so callers can use Group.ServerID at once.
    /// </summary>
    private ChatWindow OpenChat(Diver other)
    {
        // As a MiniProfile loads a card and is tapped
        DIVRCard card = SyncObject.Create<DIVRCard>(other.ProfileId);
        card.Init();
        card.Register();
        Assert.True(Run(() => !card.Syncing));
        Scene.Toolbar.ViewProfile(card);
        var viewer = (ProfileViewer)Scene.Toolbar.CurrentState;
        Assert.True(viewer.ChatButton.interactable);
        viewer.ChatClicked();
        Assert.True(Run(() => Scene.Toolbar.CurrentState is ChatWindow));
        var window = (ChatWindow)Scene.Toolbar.CurrentState;
        Assert.True(Run(() => window.Group.ServerID != string.Empty && !window.Group.Syncing));
        return window;
    }

    /// <summary>
    /// MessageID is the current Unix time in milliseconds. When note is true, the group id is sent
    /// on the logged-in profile's channel as the other diver's notification. With note false, the
    /// row can only be found by a refresh.
    /// </summary>
    private string PostFromOther(Diver other, string groupId, string text, bool note = true)
    {
        string id = (string)Admin(HttpMethod.Post, "/classes/MessagePacket", new
        {
            Sender = Pointer("PublicUserData", other.ProfileId),
            ChatGroup = Pointer("ChatGroup", groupId),
            Message = text,
            Read = false,
            MessageID = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        })["objectId"];
        if (note)
        {
            other.Messenger.Send(User.Instance.Profile.ServerID, groupId);
        }
        return id;
    }

    private static List<TextNode> Nodes(ChatWindow window)
    {
        // Unity's GetComponentsInChildren without arguments skips inactive objects, so only
        // visible message nodes are counted, in hierarchy order.
        return window.NodeParent.GetComponentsInChildren<TextNode>().ToList();
    }

    [Fact]
    public void ChatSendsReceivesAndReadsMessages()
    {
        // A fresh account, verified by an administrator
        StartApp();
        // A fresh account is created unverified. The admin PUT sets Verified on the server, and
        // the local data only sees it after RefreshDataFromServer.
        CreateAccount();
        Admin(HttpMethod.Put, "/users/" + User.Instance.PrivateData.ServerID, new { Verified = true });
        User.Instance.PrivateData.RefreshDataFromServer(null);
        Assert.True(Run(() => User.Instance.PrivateData.Verified));
        string me = User.Instance.Profile.ServerID;
        Diver other = OtherOnline();
        ChatWindow window = OpenChat(other);

        // The identifier is the two profile ids sorted ordinally and joined with "_", so the same
        // pair yields the same group whoever opens it. For example, "b1" and "a2" give "a2_b1".
        string identifier = string.Join("_", new[] { me, other.ProfileId }.OrderBy(s => s, StringComparer.Ordinal));
        Assert.Equal(identifier, window.Group.ChatIdentifier);
        Assert.Equal(identifier, (string)Row("ChatGroup", window.Group.ServerID)["ChatIdentifier"]);

        // The other writes first: shown after the refresh, marked Read, READ receipt sent back
        string hi = PostFromOther(other, window.Group.ServerID, "Hi there");
        // The wait needs both conditions: the node must be shown and the row's Read flag must be
        // true on the server.
        Assert.True(Run(() => Nodes(window).Count == 1 && (bool)Row("MessagePacket", hi)["Read"]));
        Assert.Equal("Hi there", Nodes(window)[0].TextField.text);
        Assert.Contains("READ;" + hi, other.Heard);

        window.UserText.text = "Hello Bo";
        window.SubmitText();
        TextNode mine = Nodes(window).Last();
        // Right after SubmitText the new node is still Sending. DELIVERED only appears once the
        // packet is stored, which the row checks below confirm.
        Assert.Equal(TextNode.MessageState.Sending, mine.PacketState);
        Assert.True(Run(() => mine.MessageStatus.text == "DELIVERED"));
        MessagePacket packet = window.Group.Packets.Last();
        var row = Row("MessagePacket", packet.ServerID);
        Assert.Equal("Hello Bo", (string)row["Message"]);
        Assert.Equal(me, (string)row["Sender"]["objectId"]);
        Assert.Equal(packet.MessageID, (long)row["MessageID"]);
        // The app's note to the other diver is the group's ServerID on the other's channel, which
        // is the same format PostFromOther uses in the other direction.
        Assert.Contains(window.Group.ServerID, other.Heard);

        // The read receipt is "READ;" plus the packet's objectId, sent on my channel; it moves my
        // node's status from DELIVERED to READ.
        other.Messenger.Send(me, "READ;" + packet.ServerID);
        Assert.True(Run(() => mine.MessageStatus.text == "READ"));
        Assert.All(Scene.Toolbar.MessageManager.KnownGroups, g => Assert.Contains(me, g.ChatIdentifier));

        // The other writes, its note is lost, I answer: my message is newer, theirs still comes with the refresh
        PostFromOther(other, window.Group.ServerID, "Going at nine", false);
        window.UserText.text = "See you there";
        window.SubmitText();
        Scene.Toolbar.Refresh();
        Assert.True(Run(() => Nodes(window).Any(n => n.TextField.text == "Going at nine")));
        // Single checks that the refresh which brought in the older message did not add a second
        // copy of my own newer one.
        Assert.Single(Nodes(window), n => n.TextField.text == "See you there");
    }

    [Fact]
    public void UnreadMessageShowsOnToolbarAndMessagesTab()
    {
        Diver me = MakeDiver("Al"), other = OtherOnline();
        LogIn(me);
        ChatWindow window = OpenChat(other);
        string group = window.Group.ServerID;
        // Leaving the chat and popping to the default state means the next message arrives while
        // the window is closed, so it counts as unread.
        window.BackClicked();
        Scene.Toolbar.PopToDefault();

        string unread = PostFromOther(other, group, "Are you diving tomorrow?");
        MessageManager manager = Scene.Toolbar.MessageManager;
        Assert.True(Run(() => Scene.Toolbar.ChatCountText.text == "1"));
        // UnreadSenders must contain exactly the other diver's profile id, once.
        Assert.Equal(new[] { other.ProfileId }, manager.UnreadSenders);

        // Once the grid's own search is over, as a person waits for it
        var grid = (SearchGrid)Scene.Toolbar.DefaultInstance;
        Assert.True(Run(() => !Field<bool>(grid, "m_isRefreshing")));
        Scene.Toolbar.MessageWindowClicked();
        MiniProfile mini = null;
        // The first MiniProfile in the grid is captured in mini. The wait ends only when it has
        // finished loading and is linked to the other diver.
        Assert.True(Run(() => (mini = grid.GridWindow.GetComponentsInChildren<MiniProfile>().FirstOrDefault()) != null && !mini.Loading && mini.LinkedProfile.ServerID == other.ProfileId));
        Assert.True(mini.ChatIcon.gameObject.activeSelf);
        Assert.True(Run(() => mini.OnlineStatus.color == Color.green));
        // The app pinged the other diver's channel with my profile id; the other diver's handler
        // answers those pings with an ACK.
        Assert.Contains("ping;" + me.ProfileId, other.Heard);

        bool? self = null;
        // Asking about my own id answers true after a single engine tick, without any reply from a
        // messenger.
        SocketManager.Instance.IsOnline(me.ProfileId, online => self = online);
        Engine.Tick();
        Assert.True(self);
        bool? offline = null;
        // A freshly made diver has never connected, so the answer is false; it is polled with Run
        // because it does not come within one tick.
        SocketManager.Instance.IsOnline(MakeDiver("Cy").ProfileId, online => offline = online);
        Assert.True(Run(() => offline == false));

        // Opening the chat again finds the same group and reads the message
        mini.Tapped();
        ((ProfileViewer)Scene.Toolbar.CurrentState).ChatClicked();
        // Reopening from the mini profile must return the existing group, checked by its ServerID,
        // rather than create another one.
        Assert.True(Run(() => Scene.Toolbar.CurrentState is ChatWindow && ((ChatWindow)Scene.Toolbar.CurrentState).Group.ServerID == group));
        Assert.True(Run(() => (bool)Row("MessagePacket", unread)["Read"]));
        Scene.Toolbar.Refresh();
        Assert.True(Run(() => Scene.Toolbar.ChatCountText.text == "0"));
        // After the whole round, exactly one ChatGroup row exists for this pair's identifier.
        Assert.Single(Rows("ChatGroup", new { ChatIdentifier = window.Group.ChatIdentifier }));
    }

    [Fact]
    public void PictureMessageAndSavedChat()
    {
        Diver me = MakeDiver("Al"), other = OtherOnline();
        LogIn(me);
        ChatWindow window = OpenChat(other);

        // A 40 by 30 texture filled with cyan is written to a unique temporary PNG. The stubbed
        // camera hands back that path on the next pick.
        var picture = new Texture2D(40, 30);
        picture.SetPixels(Enumerable.Repeat(Color.cyan, 40 * 30).ToArray());
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        File.WriteAllBytes(path, picture.EncodeToPNG());
        AndroidCamera.instance.NextImagePath = path;
        window.SendPicClicked();
        AndroidDialog.Last.Answer(AndroidDialogResult.YES);
        // The picked picture opens in an ImageSender whose image keeps the source width of 40.
        var sender = (ImageSender)Scene.Toolbar.CurrentState;
        Assert.Equal(40, sender.Image.width);
        window.Group = window.Group; // reloads: the load ends after the send
        sender.ConfirmSend();
        // Confirming the send returns to the same chat window instance.
        Assert.Same(window, Scene.Toolbar.CurrentState);
        Assert.Equal(260, window.Padding); // 90 more for the ad, once
        MessagePacket packet = window.Group.Packets.Single();
        Assert.True(Run(() => !packet.Syncing && packet.Registered));
        // The stored row's Image field holds a file URL. The file is downloaded and decoded to
        // check its size and its first pixel colour.
        string url = (string)Row("MessagePacket", packet.ServerID)["Image"]["url"];
        var downloaded = new Texture2D(2, 2);
        downloaded.LoadImage(new HttpClient().GetByteArrayAsync(url).Result);
        Assert.Equal(40, downloaded.width);
        Assert.Equal(30, downloaded.height);
        Assert.Equal(Color.cyan, downloaded.GetPixels()[0]);
        Assert.True(Nodes(window).Single().Image != null); // the engine's != also sees a destroyed texture

        // Save the chat for a token
        window.SaveMessageButton.UseTokenClicked();
        // The wait requires both the server row's Saved flag and the local group's Saved to be
        // true.
        Assert.True(Run(() => (bool?)Row("ChatGroup", window.Group.ServerID)["Saved"] == true && window.Group.Saved));
        Assert.False(window.SaveMessageButton.gameObject.activeSelf);
        // Saving posts one MessagePacket with the fixed text into this group; the count must be
        // exactly one.
        Assert.True(Run(() => Rows("MessagePacket", new { ChatGroup = Pointer("ChatGroup", window.Group.ServerID), Message = "I saved our chat!" }).Count == 1));
    }
}
