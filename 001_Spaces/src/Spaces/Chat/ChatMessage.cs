/*
 * Read-only chat message records. ChatMessage holds the sender, channel name, target kind, arrival
 * time and text, each set once in the constructor behind a private setter. PrivateChatMessage adds
 * a receiver, and it always passes an empty channel name and MessageTarget.SpecificUser to the
 * base.
 */
using System;

namespace Spaces.Chat
{
    public class ChatMessage
    {
        public ChatUserInfo Sender { get; private set; }
        public string ChannelName { get; private set; }
        public MessageTarget MessageTarget { get; private set; }

        public DateTime ReceivedTime
        {
            get; private set;
        }
        
        /// <summary>
        /// Formatted again on each read as 24-hour hours and minutes, e.g. 14:05 for a message that
        /// arrived at 2:05 PM.
        /// </summary>
        public string ReceivedTimeString { get { return ReceivedTime.ToString("HH:mm"); }}
        public string Text { get; private set; }

        public ChatMessage(ChatUserInfo sender, string channelName, MessageTarget target, DateTime receivedTime, string text)
        {
            this.Sender = sender;
            this.ChannelName = channelName;
            this.MessageTarget = target;
            this.ReceivedTime = receivedTime;
            this.Text = text;
        }
    }

    public class PrivateChatMessage : ChatMessage
    {
        public ChatUserInfo Receiver { get; private set; }
        public PrivateChatMessage(
            ChatUserInfo sender, 
            ChatUserInfo receiver, 
            DateTime receivedTime, 
            string text) 
            : base(sender, "", MessageTarget.SpecificUser, receivedTime, text)
        {
            Receiver = receiver;
        }
    }
}
