/*
 * Gives the signed-in user a realtime channel for presence, messages and read receipts. Once
 * CloudUser reports a verified user, it connects a RealtimeMessenger and subscribes to the channel
 * named after the user's public-data ID. Incoming "ping;id", "ACK;id" and "READ;msgID" strings are
 * protocol messages; anything else is raised as a new message. IsOnline pings another user's
 * channel and waits PingTimeout seconds for an ACK, keeping one pending callback per user in
 * m_pingTable.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using Realtime.Messaging;

public class SocketManager : MonoBehaviour 
{
    #region Static Members
    public static SocketManager Instance { get; private set; }
    #endregion

    public string AppKey = string.Empty;
    /// <summary>
    /// Seconds IsOnline waits for an ACK after its ping is sent before it reports offline.
    /// </summary>
    public float PingTimeout = 5.0f;

    #region Public Events
    public event EventHandler OnNewMessage;
    public event EventHandler OnMessageRead;
    public event EventHandler OnOnlineStatusChanged;
    #endregion

    #region Member Variables
    #region - Private -
    private RealtimeMessenger m_client;
    /// <summary>
    /// Pending IsOnline callback per profile ID; a newer request for the same ID replaces the older
    /// callback, which is then never called.
    /// </summary>
    private Dictionary<string, OnlineStatusCallback> m_pingTable = new Dictionary<string, OnlineStatusCallback>();
    #endregion
    #endregion

    #region Unity Methods
    void OnEnable()
    {
        Instance = this;
    }

	void Start () 
	{
        CloudUser.InstanceSDK.OnUserStatusChanged += HandleOnUserStatusChanged;
	}	

    void OnDestroy()
    {
        if (CloudUser.InstanceSDK != null)
        {
            CloudUser.InstanceSDK.OnUserStatusChanged -= HandleOnUserStatusChanged;
        }
        if (m_client != null)
        {
            m_client.Disconnect();
            m_client = null;
        }
    }
    #endregion

    #region Event Handlers
    void HandleOnUserStatusChanged(object sender, EventArgs e)
    {
        // Only the first verification creates and connects the client; later status changes leave
        // the existing client as it is.
        if (CloudUser.InstanceSDK.Verified)
        {
            if (m_client == null)
            {
                m_client = new RealtimeMessenger();                
                m_client.OnMessage += HandleOnMessage;
                m_client.OnConnectionChanged += HandleOnConnectionChanged;
                m_client.OnException += HandleOnException;
                m_client.AuthenticationToken = CloudUser.InstanceSDK.PrivateData.ServerID;
                m_client.ConnectionMetadata = CloudUser.InstanceSDK.PrivateData.PublicData.ServerID;
                m_client.ApplicationKey = AppKey;                
                m_client.Connect();
            }
        }
    }

    void HandleOnException(Exception ex)
    {
        Debug.LogError(ex.ToString());
    }

    void HandleOnConnectionChanged(ConnectionState state)
    {
        if (OnOnlineStatusChanged != null)
        {
            // Listeners receive a boxed bool as the sender, true when connected, rather than this
            // object.
            OnOnlineStatusChanged(state == ConnectionState.Connected, EventArgs.Empty);
        }

        if (state == ConnectionState.Connected)
        {
            StartCoroutine(SubscribeWhenKnown());
        }
    }

    // A new account is verified before its card has an id
    IEnumerator SubscribeWhenKnown()
    {
        while (string.IsNullOrEmpty(MyID))
        {
            yield return null;
        }
        m_client.Subscribe(MyID);
    }

    void HandleOnMessage(string channel, string message)
    {
        // Only messages on the user's own channel are handled. The prefix checks come first, so a
        // plain message starting with "ping", "ACK" or "READ" is taken as a protocol message.
        if (channel == CloudUser.InstanceSDK.PrivateData.PublicData.ServerID)
        {
            if (message.StartsWith("ping"))
            {
                // Splits at the first ';'. For example, "ping;abc" sends an ACK to channel "abc";
                // with no ';' IndexOf gives -1 and the whole string is taken.
                int split = message.IndexOf(';');
                string user = message.Substring(split + 1);

                m_client.Send(user, "ACK;" + MyID);
            }
            else if (message.StartsWith("ACK"))
            {
                int split = message.IndexOf(';');
                string user = message.Substring(split + 1);

                IsOnlineResponse(user, true);
            }
            else if (message.StartsWith("READ"))
            {
                int split = message.IndexOf(';');
                string msgID = message.Substring(split + 1);

                if (OnMessageRead != null)
                {
                    OnMessageRead(msgID, EventArgs.Empty);
                }
            }
            else // It's a plain message
            {
                if (OnNewMessage != null)
                {
                    OnNewMessage(message, EventArgs.Empty);
                }
            }
        }
    }
    #endregion

    #region Public Methods
    public void SendNewMessage(string user, string chatGroup)
    {
        // chatGroup is the raw message body and reaches the recipient through OnNewMessage, so it
        // must not begin with a protocol prefix.
        m_client.Send(user,chatGroup);
    }

    public void SendReadReceipt(string user, string messageID)
    {
        m_client.Send(user, "READ;" + messageID);
    }

    public void IsOnline(string profileID, OnlineStatusCallback callback)
    {
        // A null callback does nothing, and with no client yet the answer is false at once.
        if (callback == null)
        {
            return;
        }

        if (m_client == null)
        {
            callback(false);
            return;
        }
        
        StartCoroutine(CheckIsOnline(profileID, callback));

    }

    public string MyID
    {
        get
        {
            return CloudUser.InstanceSDK.PrivateData.PublicData.ServerID;
        }
    }
    #endregion

    #region Private Methods

    private void IsOnlineResponse(string id, bool result)
    {
        // Fires and removes the pending callback, so an ACK arriving after the timeout finds
        // nothing and is ignored.
        if (m_pingTable.ContainsKey(id))
        {
            m_pingTable[id](result);
            m_pingTable.Remove(id);
        }
    }

    public delegate void OnlineStatusCallback(bool online);
    private IEnumerator CheckIsOnline(string id, OnlineStatusCallback cb)
    {
        // Set the cb callback either way
        if (m_pingTable.ContainsKey(id))
        {
            m_pingTable[id] = cb;
        }
        else
        {
            m_pingTable.Add(id, cb);
        }

        // Asking about oneself answers true on the next frame without a network round trip.
        if (id == MyID)
        {
            yield return null;
            IsOnlineResponse(MyID, true);
            yield break;
        }

        var task = m_client.Send(id, "ping;" + MyID);
        while (!task.IsCompleted)
        {
            yield return null;
        }

        if (task.IsFaulted)
        {
            IsOnlineResponse(id, false);
            yield break;
        }

        // No answer in time: offline, unless a newer ping waits for this user
        yield return new WaitForSeconds(PingTimeout);
        if (m_pingTable.ContainsKey(id) && m_pingTable[id] == cb)
        {
            IsOnlineResponse(id, false);
        }
    }

    #endregion
}
