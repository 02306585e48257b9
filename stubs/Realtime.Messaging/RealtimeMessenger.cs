// Stand-in for Realtime.co messaging: a broker inside this process; messages are delivered synchronously.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Realtime.Messaging
{
    public enum ConnectionState
    {
        Disconnected,
        Connected
    }

    public class RealtimeMessenger
    {
        private static readonly List<RealtimeMessenger> m_connected = new List<RealtimeMessenger>();
        private readonly HashSet<string> m_channels = new HashSet<string>();

        public delegate void MessageHandler(string channel, string message);

        public event MessageHandler OnMessage;
        public event Action<ConnectionState> OnConnectionChanged;
        public event Action<Exception> OnException;

        public string AuthenticationToken { get; set; }
        public string ConnectionMetadata { get; set; }
        public string ApplicationKey { get; set; }

        // Stand-in only: forgets every connection and subscription.
        public static void Reset()
        {
            foreach (RealtimeMessenger client in m_connected)
            {
                client.m_channels.Clear();
            }
            m_connected.Clear();
        }

        /// <summary>
        /// Connect succeeds at once and reports it before returning, whatever ApplicationKey and
        /// AuthenticationToken hold, since this stub never reads them; the real client connects
        /// over the network, authenticates with them and reports the change later.
        /// </summary>
        public void Connect()
        {
            if (!m_connected.Contains(this))
            {
                m_connected.Add(this);
            }
            OnConnectionChanged?.Invoke(ConnectionState.Connected);
        }

        public void Disconnect()
        {
            m_connected.Remove(this);
            m_channels.Clear();
            OnConnectionChanged?.Invoke(ConnectionState.Disconnected);
        }

        public void Subscribe(string channel)
        {
            m_channels.Add(channel);
        }

        public Task Send(string channel, string message)
        {
            if (!m_connected.Contains(this))
            {
                return Task.FromException(new InvalidOperationException("Not connected"));
            }
            foreach (RealtimeMessenger client in m_connected.ToArray())
            {
                if (client.m_channels.Contains(channel))
                {
                    try
                    {
                        client.OnMessage?.Invoke(channel, message);
                    }
                    catch (Exception ex)
                    {
                        client.OnException?.Invoke(ex);
                    }
                }
            }
            return Task.CompletedTask;
        }
    }
}
