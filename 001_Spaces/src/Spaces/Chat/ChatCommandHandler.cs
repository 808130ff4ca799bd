using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Spaces.Chat
{
    /// <summary>
    /// Handles chat command parsing and execution for host users
    /// </summary>
    public class ChatCommandHandler
    {
        private readonly ChatController _chatController;
        private readonly Func<bool> _isHostCheck;
        
        /// <summary>
        /// Initialize the command handler
        /// </summary>
        /// <param name="chatController">The chat controller instance</param>
        /// <param name="isHostCheck">Function to check if current user is a host</param>
        public ChatCommandHandler(ChatController chatController, Func<bool> isHostCheck)
        {
            _chatController = chatController;
            _isHostCheck = isHostCheck;
        }
        
        /// <summary>
        /// Try to process a potential command
        /// </summary>
        /// <param name="message">The chat message to check for commands</param>
        /// <param name="currentTarget">Current message target (for context-sensitive commands)</param>
        /// <param name="targetUser">Target user if any (for context-sensitive commands)</param>
        /// <returns>True if the message was a command (whether successful or not), false if it's a regular message</returns>
        public bool TryProcessCommand(string message, MessageTarget currentTarget, ChatUserInfo targetUser)
        {
            // Anything not starting with "/" is an ordinary message and is sent as normal.
            if (string.IsNullOrWhiteSpace(message) || !message.StartsWith("/"))
                return false;

            // Check host permissions
            if (!_isHostCheck())
            {
                Debug.Log("Command ignored: User is not a host");
                // Returning true keeps a non-host's command from being sent as chat text.
                return true; // It was a command, but user doesn't have permission
            }

            // Parse command and arguments
            string[] parts = message.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the command word is lowercased; args keep their case and are currently not used
            // by any command.
            string command = parts[0].ToLower();
            string[] args = parts.Length > 1 ? parts.Skip(1).ToArray() : new string[0];

            // Execute command
            switch (command)
            {
                case "/help":
                    ShowHelp();
                    return true;

                case "/callparticipants":
                    CallParticipants();
                    return true;
                
                case "/callall":
                case "/calleveryone":
                    CallEveryone();
                    return true;

                // /call and /join need a private conversation because the target is the user being
                // messaged.
                case "/call":
                    if (currentTarget == MessageTarget.SpecificUser && targetUser != null)
                    {
                        CallSpecificUser(targetUser);
                    }
                    else
                    {
                        _chatController.ShowErrorMessage("The /call command can only be used in a private message conversation.");
                    }
                    return true;
                
                case "/join":
                    if (currentTarget == MessageTarget.SpecificUser && targetUser != null)
                    {
                        RequestUserLocation(targetUser);
                    }
                    else
                    {
                        _chatController.ShowErrorMessage("The /join command can only be used in a private message conversation.");
                    }
                    return true;

                // Unknown commands still return true, so typos are never posted to chat.
                default:
                    _chatController.ShowErrorMessage($"Unknown command: {command}. Type /help for available commands.");
                    return true;
            }
        }

        #region Command Implementations

        /// <summary>
        /// Show available commands
        /// </summary>
        private void ShowHelp()
        {
            string helpText = "<b>Available Commands (Hosts Only):</b>\n" +
                             "\n<b>/callparticipants</b> - Invite all event participants to your current room" +
                             "\n<b>/callall</b> or <b>/calleveryone</b> - Invite all event participants and hosts to your current room" +
                             "\n<b>/call</b> - Invite the user you're privately messaging to your current room" +
                             "\n<b>/join</b> - Join the user you're privately messaging at their current location" +
                             "\n<b>/help</b> - Show this help message";
            
            _chatController.AddSystemMessage(helpText);
        }

        /// <summary>
        /// Invite event participants to the current room
        /// </summary>
        private void CallParticipants()
        {
            var roomInfo = _chatController.GetCurrentRoomInfo();
            if (roomInfo == null)
            {
                _chatController.ShowErrorMessage("Cannot determine current room information.");
                return;
            }

            // Invites are refused for single-user rooms; the same checks repeat in each call
            // command.
            if (!roomInfo.isMultiUser)
            {
                _chatController.ShowErrorMessage("Cannot invite users to a single-user room.");
                return;
            }

            Debug.Log($"[Command] Calling all participants to {roomInfo.roomType}: {roomInfo.identifier}");
            
            // Get the connected chat users to invite
            var usersToInvite = GetEventUsers(false);

            // With no other users connected, a message is shown and no invitation is sent.
            if (usersToInvite.Count == 0)
            {
                _chatController.AddSystemMessage("No participants found to call.");
                return;
            }

            // Send invitations
            _chatController.SendRoomInvitations(usersToInvite, roomInfo);
            _chatController.AddSystemMessage($"Calling {usersToInvite.Count} participant(s) to your room");
        }
        
        /// <summary>
        /// Invite all participants and hosts to the current room
        /// </summary>
        private void CallEveryone()
        {
            var roomInfo = _chatController.GetCurrentRoomInfo();
            if (roomInfo == null)
            {
                _chatController.ShowErrorMessage("Cannot determine current room information.");
                return;
            }

            if (!roomInfo.isMultiUser)
            {
                _chatController.ShowErrorMessage("Cannot invite users to a single-user room.");
                return;
            }

            Debug.Log($"[Command] Calling everyone to {roomInfo.roomType}: {roomInfo.identifier}");
            
            // Get the connected chat users to invite
            var usersToInvite = GetEventUsers(true);

            if (usersToInvite.Count == 0)
            {
                _chatController.AddSystemMessage("No users found to call.");
                return;
            }

            // Send invitations
            _chatController.SendRoomInvitations(usersToInvite, roomInfo);
            _chatController.AddSystemMessage($"Calling {usersToInvite.Count} user(s) to your room");
        }

        /// <summary>
        /// Call (invite) a specific user to the current room
        /// </summary>
        private void CallSpecificUser(ChatUserInfo user)
        {
            var roomInfo = _chatController.GetCurrentRoomInfo();
            if (roomInfo == null)
            {
                _chatController.ShowErrorMessage("Cannot determine current room information.");
                return;
            }

            if (!roomInfo.isMultiUser)
            {
                _chatController.ShowErrorMessage("Cannot invite users to a single-user room.");
                return;
            }

            Debug.Log($"[Command] Calling user {user.NameOrID} to {roomInfo.roomType}: {roomInfo.identifier}");
            
            // Send invitation
            _chatController.SendRoomInvitations(new List<ChatUserInfo> { user }, roomInfo);
            _chatController.AddSystemMessage($"Calling {user.NameOrID} to your room");
        }

        /// <summary>
        /// Request a specific user's current location
        /// </summary>
        private void RequestUserLocation(ChatUserInfo user)
        {
            Debug.Log($"[Command] Requesting location from user {user.NameOrID}");
            
            // Request user location
            _chatController.RequestUserLocation(user);
            _chatController.AddSystemMessage($"Requesting location from {user.NameOrID}...");
        }
        
        /// <summary>
        /// Get all connected chat users except the local user
        /// </summary>
        private List<ChatUserInfo> GetEventUsers(bool includeHosts)
        {
            // Get all connected chat users
            var connectedUsers = _chatController.ConnectedChatUsers
                .Where(u => u.ID != _chatController.LocalUserInfo?.ID)
                .ToList();
                
            Debug.Log($"Found {connectedUsers.Count} connected chat users (includeHosts: {includeHosts})");
            return connectedUsers;
        }
        #endregion
    }
} 
