// Stand-in for Photon Chat's small types (Photon.Chat): the client states, the authentication values, the channel options, a subscribed channel and the listener interface.
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Chat
{
    /// <summary>The states a ChatClient passes through; the listener hears of each change.</summary>
    public enum ChatState
    {
        Uninitialized,
        ConnectingToFrontEnd,
        ConnectedToFrontEnd,
        Disconnecting,
        Disconnected
    }

    /// <summary>Who connects: the user id the other chat users see.</summary>
    public class AuthenticationValues
    {
        public AuthenticationValues(string userId)
        {
            UserId = userId;
        }

        public string UserId { get; set; }
    }

    /// <summary>Options of a channel, taken from its first subscriber.</summary>
    public class ChannelCreationOptions
    {
        /// <summary>The channel keeps its subscriber list and tells subscribers of users who come and go.</summary>
        public bool PublishSubscribers { get; set; }
    }

    /// <summary>A channel that a client has subscribed to.</summary>
    public class ChatChannel
    {
        internal ChatChannel(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>The user ids subscribed, when the channel publishes its subscribers.</summary>
        public HashSet<string> Subscribers { get; } = new HashSet<string>();
    }

    /// <summary>What a ChatClient calls back, from its Service method.</summary>
    public interface IChatClientListener
    {
        void DebugReturn(DebugLevel level, string message);
        void OnDisconnected();
        void OnConnected();
        void OnChatStateChange(ChatState state);
        void OnGetMessages(string channelName, string[] senders, object[] messages);
        void OnPrivateMessage(string sender, object message, string channelName);
        void OnSubscribed(string[] channels, bool[] results);
        void OnUnsubscribed(string[] channels);
        void OnStatusUpdate(string user, int status, bool gotMessage, object message);
        void OnUserSubscribed(string channel, string user);
        void OnUserUnsubscribed(string channel, string user);
    }
}
