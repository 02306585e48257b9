using System;
using System.Collections.Generic;
using UnityEngine;
using Parse;

/// <summary>
/// Finds the user's chat groups and who has sent messages the user hasn't read yet.
/// </summary>
public class MessageManager : MonoBehaviour
{
    public event EventHandler OnNewMessageRecieved;
    public event EventHandler OnChatGroupsLoaded;
    public event EventHandler OnNoNewMessages;

    public List<ChatGroup> KnownGroups { get; private set; }
    public List<string> UnreadSenders { get; private set; }

    private HashSet<string> m_notified = new HashSet<string>();
    private bool m_findingGroups = false;
    private int m_pendingQueries = 0;
    private bool m_refreshAgain = false;

    void Awake()
    {
        KnownGroups = new List<ChatGroup>();
        UnreadSenders = new List<string>();
    }

    public bool HasNewMessagesFrom(DIVRCard card)
    {
        return card != null && UnreadSenders.Contains(card.ServerID);
    }

    public void FindGroups()
    {
        // Chats of an account that logged out are not this user's
        KnownGroups.RemoveAll(g => !User.Instance.Verified || !g.ChatIdentifier.Contains(User.Instance.Profile.ServerID));
        // A new account's card has no id at first: "contains nothing" would match every group
        if (m_findingGroups || !User.Instance.Verified || User.Instance.Profile.ServerID == string.Empty)
        {
            return;
        }
        m_findingGroups = true;
        var pair = new QueryPair("ChatIdentifier", User.Instance.Profile.ServerID, QueryPair.QueryType.Contains);
        Server.Instance.FindObjectByField("ChatGroup", pair, GroupsFound);
    }

    private void GroupsFound(List<string> ids)
    {
        ids.RemoveAll(id => KnownGroups.Exists(g => g.ServerID == id));
        int waiting = ids.Count;
        if (waiting == 0)
        {
            m_findingGroups = false;
        }
        foreach (string id in ids)
        {
            ChatGroup group = SyncObject.Create<ChatGroup>(id);
            group.Register((obj, failed) =>
            {
                if (!failed)
                {
                    KnownGroups.Add(group);
                }
                if (--waiting == 0)
                {
                    m_findingGroups = false;
                    if (OnChatGroupsLoaded != null)
                    {
                        OnChatGroupsLoaded(this, EventArgs.Empty);
                    }
                    Refresh(); // the new groups' unread messages
                }
            });
        }
    }

    // Looks for unread messages from others in every known group
    public void Refresh()
    {
        FindGroups();
        if (m_pendingQueries > 0)
        {
            m_refreshAgain = true; // a message may have come after these queries went out
            return;
        }

        var unread = new List<string>();
        var newGroups = new List<ChatGroup>();
        m_pendingQueries = KnownGroups.Count;
        if (m_pendingQueries == 0)
        {
            UnreadSenders = unread; // no chats: nobody's messages are unread
        }
        if (m_pendingQueries == 0 && OnNoNewMessages != null)
        {
            OnNoNewMessages(this, EventArgs.Empty);
        }
        foreach (ChatGroup group in KnownGroups.ToArray())
        {
            QueryPair[] pairs = { new QueryPair("ChatGroup", group), new QueryPair("Read", false) };
            Server.Instance.FindObjectByField("MessagePacket", pairs, ids =>
            {
                foreach (string id in ids)
                {
                    ParseObject sender = Server.ConvertIDToObject(id)["Sender"] as ParseObject;
                    if (sender == null || sender.ObjectId == User.Instance.Profile.ServerID)
                    {
                        continue;
                    }
                    if (!unread.Contains(sender.ObjectId))
                    {
                        unread.Add(sender.ObjectId);
                    }
                    if (m_notified.Add(id) && !newGroups.Contains(group))
                    {
                        newGroups.Add(group);
                    }
                }

                if (--m_pendingQueries == 0)
                {
                    UnreadSenders = unread;
                    foreach (ChatGroup g in newGroups)
                    {
                        if (OnNewMessageRecieved != null)
                        {
                            OnNewMessageRecieved(g, EventArgs.Empty);
                        }
                    }
                    if (newGroups.Count == 0 && OnNoNewMessages != null)
                    {
                        OnNoNewMessages(this, EventArgs.Empty);
                    }
                    if (m_refreshAgain)
                    {
                        m_refreshAgain = false;
                        Refresh();
                    }
                }
            });
        }
    }
}
