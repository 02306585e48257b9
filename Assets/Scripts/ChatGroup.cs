using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A chat between profiles: its participants by id, and the messages loaded so far.
/// </summary>
public class ChatGroup : SyncObject
{
    public event EventHandler OnMessagesLoaded;
    public event EventHandler OnNewMessage;

    public bool ActiveChatSession { get; set; }
    public List<MessagePacket> Packets { get; private set; }

    private bool m_retrieving = false;
    private bool m_retrieveAgain = false;
    private long m_lastRetrieved = 0; // newest MessageID from the server: a message sent here may be newer than one not yet fetched

    public ChatGroup()
    {
        Packets = new List<MessagePacket>();
        // Stores the default false so the field exists on the first save.
        Saved = Saved;
    }

    public List<PublicUserData> Participants
    {
        get
        {
            var users = new List<PublicUserData>();
            // Each read builds new DIVRCard objects holding only their ids.
            foreach (object id in Get("Participants", new List<object>()) as List<object>)
            {
                users.Add(SyncObject.Create<DIVRCard>((string)id));
            }
            return users;
        }
        set
        {
            var ids = new List<object>();
            foreach (PublicUserData user in value)
            {
                ids.Add(user.ServerID);
            }
            Set("Participants", ids);
            // Set keeps this same list, so the stored Participants are sorted too. For example,
            // ids "b" and "a" give "a_b" on both devices.
            ids.Sort((a, b) => string.CompareOrdinal((string)a, (string)b)); // the same order on every device
            Set("ChatIdentifier", string.Join("_", ids));
        }
    }

    public string ChatIdentifier { get { return Get<string>("ChatIdentifier", string.Empty); } }

    public bool Saved { get { return Get<bool>("Saved", false); } set { Set("Saved", value); } }

    public void LoadAllMessages()
    {
        Packets.Clear();
        // A lower bound of 0 matches every message with a positive MessageID.
        FindMessages(0, true);
    }

    public void RetrieveNewMessages()
    {
        RetrieveNewMessages(null);
    }

    public void RetrieveNewMessages(MessageManager manager)
    {
        if (m_retrieving)
        {
            m_retrieveAgain = true; // a note that came during a query: look again after it
            return;
        }
        // Only messages newer than the newest one fetched so far are requested.
        FindMessages(m_lastRetrieved, false);
    }

    private void FindMessages(long after, bool all)
    {
        m_retrieving = true;
        QueryPair[] pairs = { new QueryPair("ChatGroup", this), new QueryPair("MessageID", after, QueryPair.QueryType.Greater) };
        Server.Instance.FindObjectByField("MessagePacket", pairs, ids =>
        {
            var loaded = new List<MessagePacket>();
            // With no results the query finishes at once and the loop below does nothing.
            if (ids.Count == 0)
            {
                Finish(loaded, all);
            }
            foreach (string id in ids)
            {
                MessagePacket packet = SyncObject.Create<MessagePacket>(id);
                // A packet is counted even when its registration fails, so the count always
                // reaches ids.Count.
                packet.Register((obj, failed) =>
                {
                    loaded.Add(packet);
                    if (loaded.Count == ids.Count)
                    {
                        Finish(loaded, all);
                    }
                });
            }
        });
    }

    // All loaded: OnMessagesLoaded once; new ones: OnNewMessage for each packet
    private void Finish(List<MessagePacket> loaded, bool all)
    {
        m_retrieving = false;
        // Register callbacks can arrive in any order, so packets are sorted by MessageID first.
        loaded.Sort((a, b) => a.MessageID.CompareTo(b.MessageID));
        foreach (MessagePacket packet in loaded)
        {
            // The bound moves forward even for packets already held.
            m_lastRetrieved = Math.Max(m_lastRetrieved, packet.MessageID);
            // Packets already held, such as ones sent from this device, are matched by ServerID
            // and not announced again.
            if (Packets.Exists(p => p.ServerID == packet.ServerID))
            {
                continue;
            }
            Packets.Add(packet);
            if (!all && OnNewMessage != null)
            {
                OnNewMessage(packet, EventArgs.Empty);
            }
        }
        if (all && OnMessagesLoaded != null)
        {
            OnMessagesLoaded(this, EventArgs.Empty);
        }
        if (m_retrieveAgain)
        {
            m_retrieveAgain = false;
            // One follow-up query covers every note that arrived during the last one.
            RetrieveNewMessages();
        }
    }

    public MessagePacket SendMessage(PublicUserData sender, string text)
    {
        return Send(sender, text, null);
    }

    public MessagePacket SendMessage(PublicUserData sender, Texture2D image)
    {
        return Send(sender, string.Empty, image);
    }

    private MessagePacket Send(PublicUserData sender, string text, Texture2D image)
    {
        // If several participants differ from the sender, only the last one is notified.
        string other = null;
        foreach (PublicUserData user in Participants)
        {
            if (user.ServerID != sender.ServerID)
            {
                other = user.ServerID;
            }
        }
        // There is no one to send to when the sender is the only participant or the list is empty.
        if (other == null)
        {
            return null;
        }

        MessagePacket packet = new MessagePacket();
        packet.Sender = new CloudObjectReference(sender);
        packet.ChatGroup = new CloudObjectReference(this);
        packet.Message = text;
        if (image != null)
        {
            packet.Image = new CloudFileReference("image", image);
        }
        // Milliseconds: a Parse number is a double, so ticks would lose their last digits
        packet.MessageID = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Added before saving so it shows at once; a later fetch then skips it by ServerID.
        Packets.Add(packet);
        packet.Register((obj, failed) =>
        {
            if (!failed)
            {
                // The socket note goes out only after a successful save.
                SocketManager.Instance.SendNewMessage(other, ServerID);
            }
        });
        return packet;
    }
}
