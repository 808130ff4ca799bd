// Stand-in for the Photon Chat server: an in-process service that keeps the channels and routes published and private messages between the ChatClients of this process and the simulated remote chat users (the host's "chat" commands).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Photon.Chat
{
    internal static class ChatService
    {
        sealed class Channel
        {
            public string Name;
            public bool PublishSubscribers;
            public readonly List<ChatClient> Clients = new List<ChatClient>();
            public readonly List<string> RemoteUsers = new List<string>();

            public IEnumerable<string> Users => Clients.Select(c => c.UserId).Concat(RemoteUsers).Distinct();

            public bool Has(string user) => RemoteUsers.Contains(user) || Clients.Any(c => c.UserId == user);
        }

        static readonly List<ChatClient> clients = new List<ChatClient>();
        static readonly Dictionary<string, Channel> channels = new Dictionary<string, Channel>();

        /// <summary>Forgets every connection, channel and remote user (a fresh start for each test).</summary>
        public static void Reset()
        {
            clients.Clear();
            channels.Clear();
        }

        public static void Connect(ChatClient client)
        {
            if (!clients.Contains(client)) clients.Add(client);
        }

        public static void Disconnect(ChatClient client)
        {
            clients.Remove(client);
            foreach (Channel channel in channels.Values.ToArray())
            {
                if (!channel.Clients.Remove(client)) continue;
                if (!channel.Has(client.UserId)) Left(channel, client.UserId);
            }
        }

        public static void Subscribe(ChatClient client, string name, bool publishSubscribers)
        {
            Channel channel = Get(name, publishSubscribers);
            // Options come from the first client that subscribes (remote users bring none).
            if (channel.Clients.Count == 0) channel.PublishSubscribers = publishSubscribers;
            bool joined = !channel.Has(client.UserId);
            if (!channel.Clients.Contains(client)) channel.Clients.Add(client);
            client.DeliverSubscribed(name, channel.PublishSubscribers ? channel.Users.ToList() : null);
            if (joined) Joined(channel, client.UserId, client);
        }

        public static void Publish(ChatClient from, string sender, string channelName, object message)
        {
            if (!channels.TryGetValue(channelName, out Channel channel) || !channel.Clients.Contains(from))
            {
                from.DeliverError("PublishMessage: not subscribed to channel '" + channelName + "'.");
                return;
            }
            Deliver(channel, sender, message, true);
        }

        public static void SendPrivate(ChatClient from, string sender, string target, object message)
        {
            string channelName = sender + ":" + target;
            List<ChatClient> targets = clients.Where(c => c.UserId == target).ToList();
            if (!targets.Contains(from)) targets.Add(from);
            foreach (ChatClient client in targets)
            {
                client.DeliverPrivateMessage(sender, message, channelName);
            }
            if (!clients.Any(c => c.UserId == target))
            {
                Debug.Log("[Chat] " + sender + " -> @" + target + ": " + message);
            }
        }

        // ---- the simulated remote users ----

        public static void RemoteSubscribe(string user, string name)
        {
            Channel channel = Get(name, false);
            if (channel.Has(user)) return;
            channel.RemoteUsers.Add(user);
            Debug.Log("[Chat] " + user + " subscribed to " + name);
            Joined(channel, user, null);
        }

        public static void RemoteUnsubscribe(string user, string name)
        {
            foreach (Channel channel in channels.Values.ToArray())
            {
                if (name != null && channel.Name != name) continue;
                if (!channel.RemoteUsers.Remove(user)) continue;
                Debug.Log("[Chat] " + user + " unsubscribed from " + channel.Name);
                if (!channel.Has(user)) Left(channel, user);
            }
        }

        public static void RemotePublish(string user, string name, string message)
        {
            RemoteSubscribe(user, name);
            Debug.Log("[Chat] " + user + " -> " + name + ": " + message);
            Deliver(channels[name], user, message, false);
        }

        /// <summary>Sends as a remote user to the local clients of a user; false when none is connected.</summary>
        public static bool RemotePrivate(string user, string target, string message)
        {
            List<ChatClient> targets = clients.Where(c => c.UserId == target).ToList();
            if (targets.Count == 0) return false;
            Debug.Log("[Chat] " + user + " -> @" + target + ": " + message);
            foreach (ChatClient client in targets)
            {
                client.DeliverPrivateMessage(user, message, user + ":" + target);
            }
            return true;
        }

        // ---- routing ----

        static Channel Get(string name, bool publishSubscribers)
        {
            if (!channels.TryGetValue(name, out Channel channel))
            {
                channel = new Channel { Name = name, PublishSubscribers = publishSubscribers };
                channels[name] = channel;
            }
            return channel;
        }

        /// <summary>
        /// No message history is kept: a message reaches only the clients subscribed at this
        /// moment. The Photon Chat server caches recent channel messages for clients that subscribe
        /// later.
        /// </summary>
        static void Deliver(Channel channel, string sender, object message, bool logRemote)
        {
            foreach (ChatClient client in channel.Clients.ToArray())
            {
                client.DeliverMessage(channel.Name, sender, message);
            }
            if (logRemote && channel.RemoteUsers.Any(u => u != sender))
            {
                Debug.Log("[Chat] " + sender + " -> " + channel.Name + ": " + message + " (heard by " + string.Join(", ", channel.RemoteUsers.Where(u => u != sender)) + ")");
            }
        }

        static void Joined(Channel channel, string user, ChatClient except)
        {
            if (!channel.PublishSubscribers) return;
            foreach (ChatClient client in channel.Clients.ToArray())
            {
                if (client != except) client.DeliverUserSubscribed(channel.Name, user);
            }
        }

        static void Left(Channel channel, string user)
        {
            if (channel.PublishSubscribers)
            {
                foreach (ChatClient client in channel.Clients.ToArray())
                {
                    client.DeliverUserUnsubscribed(channel.Name, user);
                }
            }
            if (channel.Clients.Count == 0 && channel.RemoteUsers.Count == 0) channels.Remove(channel.Name);
        }
    }
}
