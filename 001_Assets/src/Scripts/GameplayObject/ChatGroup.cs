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

    public ChatGroup()
    {
        Packets = new List<MessagePacket>();
        Saved = Saved;
    }

    public List<PublicUserData> Participants
    {
        get
        {
            var users = new List<PublicUserData>();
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
            ids.Sort();
            Set("ChatIdentifier", string.Join("_", ids));
        }
    }

    public string ChatIdentifier { get { return Get<string>("ChatIdentifier", string.Empty); } }

    public bool Saved { get { return Get<bool>("Saved", false); } set { Set("Saved", value); } }

    public void LoadAllMessages()
    {
        Packets.Clear();
        FindMessages(0, OnMessagesLoaded);
    }

    public void RetrieveNewMessages()
    {
        RetrieveNewMessages(null);
    }

    public void RetrieveNewMessages(MessageManager manager)
    {
        if (m_retrieving)
        {
            return;
        }
        long last = Packets.Count > 0 ? Packets[Packets.Count - 1].MessageID : 0;
        FindMessages(last, OnNewMessage);
    }

    private void FindMessages(long after, EventHandler handler)
    {
        m_retrieving = true;
        QueryPair[] pairs = { new QueryPair("ChatGroup", this), new QueryPair("MessageID", after, QueryPair.QueryType.Greater) };
        Server.Instance.FindObjectByField("MessagePacket", pairs, ids =>
        {
            var loaded = new List<MessagePacket>();
            if (ids.Count == 0)
            {
                Finish(loaded, after, handler);
            }
            foreach (string id in ids)
            {
                MessagePacket packet = SyncObject.Create<MessagePacket>(id);
                packet.Register((obj, failed) =>
                {
                    loaded.Add(packet);
                    if (loaded.Count == ids.Count)
                    {
                        Finish(loaded, after, handler);
                    }
                });
            }
        });
    }

    private void Finish(List<MessagePacket> loaded, long after, EventHandler handler)
    {
        m_retrieving = false;
        loaded.Sort((a, b) => a.MessageID.CompareTo(b.MessageID));
        foreach (MessagePacket packet in loaded)
        {
            if (Packets.Exists(p => p.ServerID == packet.ServerID))
            {
                continue;
            }
            Packets.Add(packet);
            if (after > 0 && handler != null)
            {
                handler(packet, EventArgs.Empty);
            }
        }
        if (after == 0 && handler != null)
        {
            handler(this, EventArgs.Empty);
        }
    }

    public MessagePacket SendMessage(PublicUserData sender, string text)
    {
        string other = null;
        foreach (PublicUserData user in Participants)
        {
            if (user.ServerID != sender.ServerID)
            {
                other = user.ServerID;
            }
        }
        if (other == null)
        {
            return null;
        }

        MessagePacket packet = new MessagePacket();
        packet.Sender = new CloudObjectReference(sender);
        packet.ChatGroup = new CloudObjectReference(this);
        packet.Message = text;
        packet.MessageID = DateTime.UtcNow.Ticks;
        Packets.Add(packet);
        packet.Register((obj, failed) =>
        {
            if (!failed)
            {
                SocketManager.Instance.SendNewMessage(other, ServerID);
            }
        });
        return packet;
    }

    public MessagePacket SendMessage(PublicUserData sender, Texture2D image)
    {
        MessagePacket packet = SendMessage(sender, string.Empty);
        if (packet != null)
        {
            packet.Image = new CloudFileReference("image", image);
        }
        return packet;
    }
}
