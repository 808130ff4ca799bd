// Stand-in for Photon Chat's ChatClient (Photon.Chat): a client of the in-process chat service; what the service answers is queued and handed to the listener by Service, which the app calls each frame.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Chat
{
    public class ChatClient
    {
        readonly IChatClientListener listener;
        readonly Queue<Action> pending = new Queue<Action>();
        internal readonly Dictionary<string, ChatChannel> channels = new Dictionary<string, ChatChannel>();

        public ChatClient(IChatClientListener listener)
        {
            this.listener = listener;
        }

        public string ChatRegion { get; set; } = "eu";

        public ChatState State { get; private set; } = ChatState.Uninitialized;

        public string UserId { get; private set; }

        internal bool Connected => State == ChatState.ConnectedToFrontEnd;

        /// <summary>Connects to the chat service; OnConnected follows from Service.</summary>
        public bool Connect(string appId, string appVersion, AuthenticationValues authValues)
        {
            if (State == ChatState.ConnectingToFrontEnd || Connected)
            {
                listener.DebugReturn(DebugLevel.WARNING, "Connect called while connecting or connected.");
                return false;
            }
            UserId = authValues != null && !string.IsNullOrEmpty(authValues.UserId) ? authValues.UserId : Guid.NewGuid().ToString();
            SetState(ChatState.ConnectingToFrontEnd);
            Enqueue(() =>
            {
                if (State != ChatState.ConnectingToFrontEnd) return;
                ChatService.Connect(this);
                SetStateNow(ChatState.ConnectedToFrontEnd);
                listener.OnConnected();
            });
            return true;
        }

        /// <summary>Leaves the service; OnDisconnected follows from Service.</summary>
        public void Disconnect()
        {
            if (!Connected && State != ChatState.ConnectingToFrontEnd) return;
            ChatService.Disconnect(this);
            SetState(ChatState.Disconnecting);
            Enqueue(() =>
            {
                channels.Clear();
                SetStateNow(ChatState.Disconnected);
                listener.OnDisconnected();
            });
        }

        /// <summary>Hands the queued answers and messages to the listener (those queued before this call).</summary>
        public void Service()
        {
            for (int count = pending.Count; count > 0 && pending.Count > 0; count--)
            {
                pending.Dequeue()();
            }
        }

        /// <summary>
        /// lastMsgId and messagesFromHistory are ignored in this stub, so subscribing never
        /// delivers earlier channel messages; Photon Chat can send cached channel history after a
        /// subscribe.
        /// </summary>
        public bool Subscribe(string channel, int lastMsgId = 0, int messagesFromHistory = -1, ChannelCreationOptions creationOptions = null)
        {
            if (!Connected)
            {
                listener.DebugReturn(DebugLevel.ERROR, "Subscribe called while not connected to the chat server.");
                return false;
            }
            if (string.IsNullOrEmpty(channel))
            {
                listener.DebugReturn(DebugLevel.ERROR, "Subscribe needs a channel name.");
                return false;
            }
            ChatService.Subscribe(this, channel, creationOptions != null && creationOptions.PublishSubscribers);
            return true;
        }

        public bool TryGetChannel(string channelName, out ChatChannel channel)
        {
            return channels.TryGetValue(channelName ?? "", out channel);
        }

        /// <summary>Sends a message to a channel; every subscriber gets it, this client too.</summary>
        public bool PublishMessage(string channelName, object message)
        {
            if (!Connected)
            {
                listener.DebugReturn(DebugLevel.ERROR, "PublishMessage called while not connected to the chat server.");
                return false;
            }
            if (string.IsNullOrEmpty(channelName) || message == null)
            {
                listener.DebugReturn(DebugLevel.ERROR, "PublishMessage needs a channel name and a message.");
                return false;
            }
            ChatService.Publish(this, UserId, channelName, message);
            return true;
        }

        /// <summary>Sends a message to one user; the target and this client get it.</summary>
        public bool SendPrivateMessage(string target, object message)
        {
            if (!Connected)
            {
                listener.DebugReturn(DebugLevel.ERROR, "SendPrivateMessage called while not connected to the chat server.");
                return false;
            }
            if (string.IsNullOrEmpty(target) || message == null)
            {
                listener.DebugReturn(DebugLevel.ERROR, "SendPrivateMessage needs a target and a message.");
                return false;
            }
            ChatService.SendPrivate(this, UserId, target, message);
            return true;
        }

        // ---- called by the service: each answer is queued for Service ----

        internal void Enqueue(Action callback)
        {
            pending.Enqueue(callback);
        }

        internal void DeliverSubscribed(string channelName, IEnumerable<string> subscribers)
        {
            Enqueue(() =>
            {
                var channel = new ChatChannel(channelName);
                if (subscribers != null) channel.Subscribers.UnionWith(subscribers);
                channels[channelName] = channel;
                listener.OnSubscribed(new[] { channelName }, new[] { true });
            });
        }

        internal void DeliverUserSubscribed(string channelName, string user)
        {
            Enqueue(() =>
            {
                if (channels.TryGetValue(channelName, out ChatChannel channel)) channel.Subscribers.Add(user);
                listener.OnUserSubscribed(channelName, user);
            });
        }

        internal void DeliverUserUnsubscribed(string channelName, string user)
        {
            Enqueue(() =>
            {
                if (channels.TryGetValue(channelName, out ChatChannel channel)) channel.Subscribers.Remove(user);
                listener.OnUserUnsubscribed(channelName, user);
            });
        }

        /// <summary>
        /// The message is only passed to OnGetMessages and never added to the ChatChannel in
        /// channels. Photon's ChatClient adds received messages to the channel's Messages before
        /// calling the listener, so code that reads ChatChannel.Messages sees nothing here.
        /// </summary>
        internal void DeliverMessage(string channelName, string sender, object message)
        {
            Enqueue(() => listener.OnGetMessages(channelName, new[] { sender }, new[] { message }));
        }

        internal void DeliverPrivateMessage(string sender, object message, string channelName)
        {
            Enqueue(() => listener.OnPrivateMessage(sender, message, channelName));
        }

        internal void DeliverError(string message)
        {
            Enqueue(() => listener.DebugReturn(DebugLevel.ERROR, message));
        }

        void SetState(ChatState state)
        {
            State = state;
            Enqueue(() => listener.OnChatStateChange(state));
        }

        void SetStateNow(ChatState state)
        {
            State = state;
            listener.OnChatStateChange(state);
        }
    }
}
