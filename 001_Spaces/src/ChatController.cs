/*
 * Connects the local player to Photon Chat whenever a room loads and shuts the client down when
 * the room is left. It keeps one room channel and, when event chat is enabled, one event-wide
 * channel. Incoming channel and private messages become ChatMessage records, which are appended to
 * ChatMessages and announced through messagesReceived; unread counts and sounds depend on
 * ChatVisible. Private messages also carry a small text protocol ("ROOM_INVITE|",
 * "ROOM_INFO_REQUEST", "ROOM_INFO_RESPONSE|") that drives invitations, location queries and
 * automatic joins through RoomController. Outgoing text enters through SubmitMessage, which offers
 * it to ChatCommandHandler first and then routes it by CurrentMessageTarget.
 */
using ExitGames.Client.Photon;
using Photon.Chat;
using Melritec.Spaces.Platform;
using Spaces;
using Spaces.Chat;
using static Spaces.RoomController;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

/// <summary>
/// A negative execution order makes Unity run this component's Start and Update before scripts at
/// the default order of 0, so the room-event subscriptions and the per-frame Service call happen
/// ahead of them.
/// </summary>
[DefaultExecutionOrder(-1000)]
public class ChatController : Singleton<ChatController>, IChatClientListener
{
    /// <summary>
    /// Regex.Replace in OnRoomLoaded strips every character outside this set (letters, digits,
    /// period, space, underscore, hyphen, plus, apostrophe, pipe, double quote). For example,
    /// "Anna-Lena (Guest)!" becomes "Anna-Lena Guest".
    /// </summary>
    const string NAME_FILTER_PATTERN = @"[^a-zA-Z0-9\. _\-+'\|\""]";
    /// <summary>
    /// The event channel name is this prefix plus the event user's event_code, so code "ABC123"
    /// gives "EventChat:ABC123".
    /// </summary>
    const string EVENT_CHAT_PREFIX = "EventChat:";
    /// <summary>
    /// Taken from the SoundManager in Start and shared by every PlayOneShot call in this class, so
    /// a scene without that manager fails in Start.
    /// </summary>
    private AudioSource _audioSource;

    /// <summary>
    /// Played for regular private messages and also for every notification from ShowNotification.
    /// </summary>
    [Header("Audio")]
    [SerializeField]
    private AudioClip privateChatReceivedSound;
    /// <summary>
    /// Played once per OnGetMessages batch, whether the batch came from the room channel or the
    /// event channel.
    /// </summary>
    [SerializeField]
    private AudioClip publicChatReceivedSound;

    /// <summary>
    /// Exposed read-only through the color properties below for whatever renders ChatMessages;
    /// FormattedChatText is built without them.
    /// </summary>
    [Header("Message Formatting")]
    [SerializeField]
    private Color _privateChatReceivedColor = new Color(1f, 0f, 0f);
    [SerializeField]
    private Color _privateChatSentColor = new Color(0f, 0.5f, 1f);
    [SerializeField]
    private Color _publicChatColor = new Color(1f, 1f, 0.5f);
    [SerializeField]
    private Color _systemMessageColor = new Color(0.7f, 0.7f, 0.7f);

    [Header("Message Info Text")]
    /// <summary>
    ///     The message to display when the user has selected a user they want to message.
    /// </summary>
    [SerializeField]
    private LocalizedString _privateMessageInfo;

    /// <summary>
    ///     The message to display when the user is typing in the 'Public' channel.
    /// </summary>
    [SerializeField]
    private LocalizedString _publicMessageInfo;

    /// <summary>
    ///     The message to display when the user is typing in the 'Room' channel.
    /// </summary>
    [SerializeField]
    private LocalizedString _roomMessageInfo;

    /// <summary>
    /// When false, OnPrivateMessage drops private messages whose sender ID equals the local user's
    /// ID. Because that check runs before the protocol prefixes are tested, the client also ignores
    /// its own invites and location requests. It can be changed at runtime through
    /// AllowSelfMessage.
    /// </summary>
    [SerializeField]
    private bool _allowSelfMessage;
    /// <summary>
    /// Filled by AddUser and emptied by RemoveUser, which look users up by ID first, so each ID is
    /// added only once. The local user is added in OnConnected and removed in OnDisconnected.
    /// </summary>
    public HashSet<ChatUserInfo> ConnectedChatUsers { get; protected set; } = new HashSet<ChatUserInfo>();

    /// <summary>
    /// Starts at CurrentRoom and is reset to it on every connect by SetMessageTargetToRoom.
    /// </summary>
    public MessageTarget CurrentMessageTarget { get; protected set; } = MessageTarget.CurrentRoom;

    /// <summary>
    /// Entries are only ever appended here, including on OnRoomLeft, so the history carries over
    /// from room to room.
    /// </summary>
    public List<ChatMessage> ChatMessages { get; protected set; } = new List<ChatMessage>();

    /// <summary>
    /// Only channel messages are appended, each after a newline. Sender "Anna" posting "Hi" at
    /// 14:05 adds "\nAnna, 14:05 Uhr: Hi". Private and system messages never appear here.
    /// </summary>
    public string FormattedChatText { get; protected set; } = "";

    public Color PrivateChatReceivedColor => _privateChatReceivedColor;

    public Color PrivateChatSentColor => _privateChatSentColor;

    public Color PublicChatColor => _publicChatColor;

    public Color SystemMessageColor => _systemMessageColor;

    public LocalizedString PrivateMessageInfo => _privateMessageInfo;

    public LocalizedString PublicMessageInfo => _publicMessageInfo;

    public LocalizedString RoomMessageInfo => _roomMessageInfo;

    public bool AllowSelfMessage
    {
        get => _allowSelfMessage;
        set => _allowSelfMessage = value;
    }

    public event Action<ChatController> visibilityChagned;

    /// <summary>
    /// The setter raises visibilityChagned only on a real change, and clears the unread count
    /// before raising it when the chat opens, so listeners already see zero.
    /// </summary>
    private bool _chatVisible;
    public bool ChatVisible
    {
        get => _chatVisible;
        set
        {
            if (_chatVisible == value)
            {
                return;
            }
            _chatVisible = value;
            if (value)
            {
                ClearUnreadMessages();
            }
            visibilityChagned?.Invoke(this);
        }
    }
    /// <summary>
    /// Set true by OnConnected and false by OnDisconnected; ChatConnectedChanged fires with the
    /// same value right after.
    /// </summary>
    public bool ConnectedToServer { get; protected set; }
    public event Action<bool> ChatConnectedChanged;

    public ChatUserInfo LocalUserInfo { get; protected set; }
    /// <summary>
    /// Both checks depend on the cached channel objects, which are set in OnSubscribed once the
    /// server confirms a subscription and cleared in OnUnsubscribed.
    /// </summary>
    public bool IsRoomChatAvailable => roomChannel != null;
    public bool IsGlobalChatAvailable => globalChannel != null;

    public event Action<ChatController, ChatUserInfo> userJoinedChat;

    public event Action<ChatController, ChatUserInfo> userLeftChat;

    /// <summary>
    /// Used only while CurrentMessageTarget is SpecificUser. It keeps its last value after the
    /// target switches back to room or event.
    /// </summary>
    public ChatUserInfo TargetUser { get; protected set; }

    public event Action<ChatController> messageTargetChanged;

    /// <summary>
    /// Increased while the chat is hidden, once per received channel message, regular private
    /// message and notification. It returns to zero through ClearUnreadMessages or by showing the
    /// chat.
    /// </summary>
    public int UnreadMessages { get; private set; }

    public event Action<ChatController, ChatMessage> messageSubmitted;

    public event Action<ChatController, ChatMessage[]> messagesReceived;

    public event Action<ChatController> InputFocusRequested;

    public event Action<ChatController> UnreadMessagesCleared;

    public event Action<ChatController, RoomInviteInfo, ChatUserInfo> RoomInvitationReceived;

    /// <summary>
    /// A new client is created on each room load and set to null on room leave; Update,
    /// SubmitMessage and the send helpers all use whichever client is current.
    /// </summary>
    private ChatClient chatClient;

    /// <summary>
    /// Holds the Fusion room name, or the asset bundle identifier when that name is empty;
    /// OnGetMessages compares incoming channel names against it.
    /// </summary>
    private string roomChannelName;
    private ChatChannel roomChannel;

    /// <summary>
    /// Set only when event chat is enabled and a local event user exists; otherwise no message can
    /// map to CurrentEvent.
    /// </summary>
    private string globalChannelName;
    private ChatChannel globalChannel;

    /// <summary>
    /// Decided in OnConnected from the event user's role, and checked by SetMessageTargetToPublic.
    /// </summary>
    public bool CanSendGlobalMessages { get; private set; }

    /// <summary>
    /// Exists only between OnConnected and OnRoomLeft; SubmitMessage skips command processing while
    /// it is null.
    /// </summary>
    private ChatCommandHandler commandHandler;

    private LocalPlayer _localPlayer;
    /// <summary>
    /// Read by IsLocalUserHostOrModerator, which ChatCommandHandler calls through the delegate it
    /// is given, so the role check always uses the latest connect.
    /// </summary>
    private SpacesPlatformClient.EventUser _localEventUser;
    private CustomizationSetting _customizationSetting;

    /// <summary>
    /// These subscriptions must match the removals in OnDestroy; OnRoomLoaded and OnRoomLeft are
    /// the only places a chat client is created or destroyed.
    /// </summary>
    private void Start()
    {
        RoomController.instance.OnRoomLoaded += OnRoomLoaded;
        RoomController.instance.OnRoomLeft += OnRoomLeft;

        // Get AudioSource component from the sound manager.
        _audioSource = FindObjectOfType<Fusion.Addons.Feedback.SoundManager>().GetComponent<AudioSource>();
    }

    private void Update()
    {
        // ChatClient.Service sends queued operations and dispatches all IChatClientListener
        // callbacks, so none of the callbacks below run unless this is called every frame.
        if (chatClient != null)
            chatClient.Service();
    }

    private void OnDestroy()
    {
        RoomController.instance.OnRoomLoaded -= OnRoomLoaded;
        RoomController.instance.OnRoomLeft -= OnRoomLeft;
    }

    #region Room Event Methods

    /// <summary>
    /// Builds the local identity before connecting. The ID comes from the unique user name and is
    /// what other clients see as the sender; the display name is the player name with
    /// NAME_FILTER_PATTERN applied. Connect is asynchronous: OnConnected arrives later through
    /// Service.
    /// </summary>
    private void OnRoomLoaded(string roomName)
    {
        string username = System.Text.RegularExpressions.Regex.Replace(LocalPlayer.GetLocalPlayerName(false), NAME_FILTER_PATTERN, "");
        LocalUserInfo = new ChatUserInfo(LocalPlayer.GetLocalUniqueUserName(), username);

        Debug.Log("Creating Chat client...\r\nLocal user ID: " + LocalUserInfo.ID + "\r\nLocal user name: " + LocalUserInfo.Name);
        chatClient = new ChatClient(this);
        chatClient.ChatRegion = "eu";
        // The ID passed in AuthenticationValues becomes this client's Photon Chat user ID, which
        // is what senderID and userID hold on other clients.
        chatClient.Connect(appIDChat, "0.1", new AuthenticationValues(LocalUserInfo.ID));
    }

    private void OnRoomLeft()
    {
        // Cleared first so no stale identity remains even when no client was ever created.
        LocalUserInfo = null;

        if (chatClient == null)
            return;

        Debug.Log("Closing Chat client...");

        chatClient.Disconnect();
        // Once the reference is null, Update stops servicing the old client; the next OnRoomLoaded
        // creates a new one.
        chatClient = null;
        commandHandler = null;
    }
    #endregion

    #region IChatClientListener Methods
    /// <summary>
    /// The order matters: local user first, then channel names and permissions, then subscriptions,
    /// the target reset and the command handler, and finally ChatConnectedChanged, so listeners see
    /// a fully set-up state.
    /// </summary>
    void IChatClientListener.OnConnected()
    {
        Debug.Log("Connected to Chat Server!");
        ConnectedToServer = true;
        
        // The Contains check keeps the local user from being added twice across repeated connects.
        if (!ConnectedChatUsers.Contains(LocalUserInfo))
            ConnectedChatUsers.Add(LocalUserInfo);

        roomChannelName = RoomController.instance.GetFusionNetworkRoomName();
        // The bundle identifier is used as the channel name when no Fusion room name is available,
        // so clients in the same bundle still share a room channel.
        if (string.IsNullOrEmpty(roomChannelName))
        {
            Debug.LogError("Room chat could not be initialized, could not fetch fusion network room name.\n Use Bundle identifier instead.");
            roomChannelName = RoomLoadingHelper.Instance.asset_bundle_identifier;
        }

        // Get current event user.
         _customizationSetting = CustomizationLoader.Instance == null? null : CustomizationLoader.Instance.customizationSetting;
        _localPlayer = LocalPlayer.Instance;
        // Either the player or its app user can be missing; in both cases no event user exists and
        // event chat is skipped.
        _localEventUser = _localPlayer == null ? null : _localPlayer.LocalAppUser?.event_user;

        // Subscribe to event chat channel.
        if(_customizationSetting != null && _customizationSetting.enableEventChat)
        {
            if(_localEventUser != null)
            {
                globalChannelName = EVENT_CHAT_PREFIX + _localEventUser.event_code;
                // Hosts and moderators may always post to the event channel; participants may post
                // only when enableEventChatForParticipants is set. Other roles still subscribe and
                // receive, but SetMessageTargetToPublic refuses them.
                if(_localEventUser.IsHost || _localEventUser.IsModerator || 
                    (_localEventUser.IsParticipant && _customizationSetting.enableEventChatForParticipants))
                {
                    // User is allowed to send global messages.                    
                    CanSendGlobalMessages = true;
                }
                else
                {
                    // User is NOT allowed to send global messages.
                    CanSendGlobalMessages = false;
                }
                // PublishSubscribers asks the server for the subscriber list and for join and
                // leave events, which feed ConnectedChatUsers through OnSubscribed and
                // OnUserSubscribed.
                chatClient.Subscribe(globalChannelName, 0, -1, new ChannelCreationOptions { PublishSubscribers = true });
            }
        }

        // The room channel is subscribed without creation options, so room users who were not
        // already known are added only when their messages arrive in OnGetMessages.
        chatClient.Subscribe(roomChannelName);
        SetMessageTargetToRoom();

        // The method group is passed as a delegate, so the host or moderator check is evaluated
        // each time the handler asks.
        commandHandler = new ChatCommandHandler(this, IsLocalUserHostOrModerator);

        ChatConnectedChanged?.Invoke(true);
    }

    void IChatClientListener.OnDisconnected()
    {
        Debug.Log("Disconnected from Chat Server!");
        ConnectedToServer = false;

        // Mirrors OnConnected by removing only the local user; remote users stay in
        // ConnectedChatUsers.
        if (ConnectedChatUsers.Contains(LocalUserInfo))
            ConnectedChatUsers.Remove(LocalUserInfo);

        ChatConnectedChanged?.Invoke(false);
    }

    /// <summary>
    /// The results array is not read; a channel counts as joined once TryGetChannel finds it. Each
    /// existing event-channel subscriber goes through AddUser, which skips known IDs and starts a
    /// name lookup for new ones.
    /// </summary>
    void IChatClientListener.OnSubscribed(string[] channels, bool[] results)
    {
        string message = "Subscribed to:\r\n";
        foreach (var channel in channels)
            message += channel + "\r\n";

        Debug.Log(message);

        if (channels.Contains(roomChannelName))
        {
            chatClient.TryGetChannel(roomChannelName, out roomChannel);
        }

        if (!string.IsNullOrEmpty(globalChannelName) && channels.Contains(globalChannelName) && chatClient.TryGetChannel(globalChannelName, out globalChannel))
        {
            foreach (var subscriber in globalChannel.Subscribers)
            {
                AddUser(subscriber);
            }
        }
    }

    void IChatClientListener.OnUnsubscribed(string[] channels)
    {
        string message = "Unsubscribed from:\r\n";
        foreach (var channel in channels)
            message += channel + "\r\n";

        Debug.Log(message);

        // Matching by name sets the cached channel to null, which makes IsRoomChatAvailable or
        // IsGlobalChatAvailable false.
        foreach (var channel in channels)
        {
            if (channel == roomChannel.Name)
                roomChannel = null;
            else if (channel == globalChannel.Name)
                globalChannel = null;
        }
    }

    void IChatClientListener.OnUserSubscribed(string channel, string userID)
    {
        Debug.Log("User " + userID + " subscribed to " + channel, this);
        AddUser(userID);
    }

    void IChatClientListener.OnUserUnsubscribed(string channel, string userID)
    {
        Debug.Log("User " + userID + " unsubscribed from " + channel, this);
        RemoveUser(userID);
    }

    /// <summary>
    /// Maps the channel name to a target (event, room, or None for any other name). It then turns
    /// each non-empty entry into a ChatMessage stamped with the local receipt time. All messages
    /// are appended together and raised as one batch with one sound, even when every entry was
    /// skipped.
    /// </summary>
    void IChatClientListener.OnGetMessages(string channelName, string[] senders, object[] rawMessages)
    {
        Debug.Log(string.Format("Received {0} messages in channel {1} from {2}: {3}", rawMessages.Length, channelName, senders[0], rawMessages[0]), this);
        List<ChatMessage> messages = new List<ChatMessage>();

        MessageTarget messageTarget = MessageTarget.None;
        if (channelName == globalChannelName)
        {
            messageTarget = MessageTarget.CurrentEvent;
        }
        else if (channelName == roomChannelName)
        {
            messageTarget = MessageTarget.CurrentRoom;
        }

        for (int i = 0; i < senders.Length; i++)
        {
            // The "as string" cast yields null for non-string payloads, so those are skipped along
            // with empty texts and empty senders.
            if (string.IsNullOrEmpty(rawMessages[i] as string) || string.IsNullOrEmpty(senders[i])) continue;

            ChatUserInfo user = GetUserinfo(senders[i]);

            if (user == null)
            {
                Debug.LogError("Message from unknown user received. OnUserSubscribed event missed. Attempting to fix by adding user...");
                user = AddUser(senders[i]);
            }

            messages.Add(new ChatMessage(user, channelName, messageTarget, DateTime.Now, (string)rawMessages[i]));

            // Falls back to the ID while the asynchronous name lookup for a new sender has not
            // filled Name yet.
            string messageFormatted = (string.IsNullOrEmpty(user.Name) ? user.ID : user.Name) + 
                $", {DateTime.Now.ToString("HH:mm")} Uhr: {rawMessages[i]}";
            FormattedChatText = FormattedChatText + "\n" + messageFormatted;

            // Counted per message, so a hidden chat receiving a batch of three adds 3.
            if (!ChatVisible)
                UnreadMessages++;
        }

        ChatMessages.AddRange(messages);

        // Play public chat notification sound.
        _audioSource.PlayOneShot(publicChatReceivedSound);
        messagesReceived?.Invoke(this, messages.ToArray());
    }

    /// <summary>
    /// Checks run in order: empty sender, empty or non-string text, own echo, sender lookup,
    /// protocol prefixes, and finally a regular message. LocalUserInfo is set whenever this runs,
    /// because callbacks come only from Service, which runs only while a client exists between
    /// OnRoomLoaded and OnRoomLeft.
    /// </summary>
    void IChatClientListener.OnPrivateMessage(string senderID, object rawMessage, string channelName)
    {
        Debug.Log(string.Format("Received a private message in channel {0} from {1}: {2}", channelName, senderID, rawMessage), this);

        // Validate sender.
        if (string.IsNullOrEmpty(senderID))
        {
            return;
        }

        // Validate message text.
        if (string.IsNullOrEmpty(rawMessage as string))
        {
            return;
        }

        // SKip my own messages.
        // Note: the sender I always get my own messages back.
        if (LocalUserInfo.ID == senderID && !_allowSelfMessage)
        {
            return;
        }

        // Get user info.
        ChatUserInfo sender = GetUserinfo(senderID);
        if (sender == null)
        {
            Debug.LogError("Message from unknown user received. OnUserSubscribed event missed. Attempting to fix by adding user...");
            sender = AddUser(senderID);
        }

        // The prefix checks are exact and case-sensitive. "ROOM_INFO_REQUEST" must match the whole
        // text, while the other two only need to start the text. Protocol messages never reach
        // ChatMessages, the unread count or the sound.
        string messageText = rawMessage as string;

        // Check for special messaging commands.
        if (messageText.StartsWith("ROOM_INVITE|"))
        {
            HandleRoomInvitation(messageText, sender);
            return;
        }

        if (messageText == "ROOM_INFO_REQUEST")
        {
            HandleLocationInfoRequest(sender);
            return;
        }

        if (messageText.StartsWith("ROOM_INFO_RESPONSE|"))
        {
            HandleLocationInfoResponse(messageText, sender);
            return;
        }
        
        // Regular private message.
        HandleRegularPrivateMessage(sender, messageText);
    }
    
    /// <summary>
    /// Handle a regular private message from a user.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="messageText"></param>
    private void HandleRegularPrivateMessage(ChatUserInfo sender, string messageText)
    {
        // Else, assume it as a regular chat message.
        var privateChatMessage = new PrivateChatMessage(sender, LocalUserInfo, DateTime.Now, messageText);

        // The remote sender is the author and LocalUserInfo the recipient, the reverse of the
        // PrivateChatMessage that SubmitMessage builds for outgoing text.
        if (!ChatVisible)
            UnreadMessages++;

        ChatMessages.Add(privateChatMessage);

        // Play private chat notification sound.
        _audioSource.PlayOneShot(privateChatReceivedSound);
        messagesReceived?.Invoke(this, new[] { privateChatMessage });
    }

    // Exit Games's Photon Chat messages come in here.
    void IChatClientListener.DebugReturn(DebugLevel level, string message)
    {
        // Routes Photon Chat's own diagnostics to the Unity log level that matches their severity.
        switch (level)
        {
            case DebugLevel.ERROR:
                Debug.LogError(message);
                break;
            case DebugLevel.WARNING:
                Debug.LogWarning(message);
                break;
            default:
                Debug.Log(message);
                break;
        }
    }

    void IChatClientListener.OnChatStateChange(ChatState state)
    {
        Debug.Log($"Chat State changed to {state}", this);
    }

    void IChatClientListener.OnStatusUpdate(string user, int status, bool gotMessage, object message)
    {
        Debug.Log("Status Update", this);
    }
    #endregion // IChatClientListener Methods

    #region Public API Methods
    /// <summary>
    /// Whitespace-only input is ignored. Text the command handler accepts is consumed and never
    /// sent. Channel messages are not stored locally: they come back from the server through
    /// OnGetMessages. A private message is stored right away, because its echo is dropped in
    /// OnPrivateMessage unless self messages are allowed.
    /// </summary>
    public void SubmitMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        // Check if this is a command first.
        if (commandHandler != null && commandHandler.TryProcessCommand(message, CurrentMessageTarget, TargetUser))
        {
            // Command was processed, don't send as chat message.
            return;
        }

        switch (CurrentMessageTarget)
        {
            // Nothing in this class sets None as the target, so reaching this case means the
            // property was changed from outside.
            case MessageTarget.None:
                Debug.LogError("No message target defined. Use SetMessageTarget methods before sending message", this);
                break;
            case MessageTarget.CurrentRoom:
                chatClient.PublishMessage(roomChannelName, message);
                break;
            case MessageTarget.CurrentEvent:
                chatClient.PublishMessage(globalChannelName, message);
                break;
            case MessageTarget.SpecificUser:
                // This relies on SetMessageTargetToUser having been called with a non-null user.
                chatClient.SendPrivateMessage(TargetUser.ID, message);

                var privateChatMessage = new PrivateChatMessage(LocalUserInfo, TargetUser, DateTime.Now, message);
                ChatMessages.Add(privateChatMessage);
                messagesReceived?.Invoke(this, new[] { privateChatMessage });
                break;
        }
    }

    /// <summary>
    /// Raised even when the count is already zero.
    /// </summary>
    public void ClearUnreadMessages()
    {
        UnreadMessages = 0;
        UnreadMessagesCleared?.Invoke(this);
    }

    /// <summary>
    /// No availability check is needed here: the room channel is subscribed on every connect.
    /// </summary>
    public void SetMessageTargetToRoom()
    {
        CurrentMessageTarget = MessageTarget.CurrentRoom;
        messageTargetChanged?.Invoke(this);
    }

    public void SetMessageTargetToPublic()
    {
        // When either guard fails, the current target stays unchanged and messageTargetChanged is
        // not raised.
        if (!IsGlobalChatAvailable)
        {
            Debug.LogError("Global chat not available", this);
            return;
        }

        if (!CanSendGlobalMessages)
        {
            Debug.LogError("User is not allowed to send global messages", this);
            return;
        }

        CurrentMessageTarget = MessageTarget.CurrentEvent;
        messageTargetChanged?.Invoke(this);
    }

    /// <summary>
    /// Accepts any user without checks, including the local one.
    /// </summary>
    public void SetMessageTargetToUser(ChatUserInfo user)
    {
        CurrentMessageTarget = MessageTarget.SpecificUser;
        TargetUser = user;
        messageTargetChanged?.Invoke(this);
    }

    public void RequestInputFocus()
    {
        InputFocusRequested?.Invoke(this);
    }

    /// <summary>
    /// Add a local system message to the chat (doesn't send to server, only displays locally).
    /// Useful for room entry notifications or other system messages.
    /// </summary>
    public void AddSystemMessage(string message)
    {
        // The system sender is built fresh on each call and never added to ConnectedChatUsers.
        // Unlike ShowNotification, this plays no sound and does not count as unread.
        ChatMessage systemMessage = new ChatMessage(new ChatUserInfo("system", "System"), "", MessageTarget.None, DateTime.Now, message);
        ChatMessages.Add(systemMessage);
        messagesReceived?.Invoke(this, new[] { systemMessage });
    }
    #endregion // Public API Methods

    #region Private Utility Methods
    /// <summary>
    /// Idempotent: a known ID returns the existing entry. A new user starts with only its ID, and
    /// FetchUserName fills Name later in a callback, so userJoinedChat listeners may get the user
    /// before its name is known.
    /// </summary>
    private ChatUserInfo AddUser(string userID)
    {
        ChatUserInfo user = GetUserinfo(userID);

        if (user != null)
            return user;

        user = new ChatUserInfo(userID);
        ConnectedChatUsers.Add(user);
        FetchUserName(user);

        userJoinedChat?.Invoke(this, user);

        return user;
    }

    /// <summary>
    /// Unknown IDs are ignored, and userLeftChat fires only when an entry was actually removed.
    /// </summary>
    private void RemoveUser(string userID)
    {
        ChatUserInfo user = GetUserinfo(userID);

        if (user == null || !ConnectedChatUsers.Contains(user))
            return;

        ConnectedChatUsers.Remove(user);

        userLeftChat?.Invoke(this, user);
    }

    /// <summary>
    /// A linear scan by ID that returns null when no user matches; every lookup in this class goes
    /// through it.
    /// </summary>
    public ChatUserInfo GetUserinfo(string userID)
    {
        foreach (var user in ConnectedChatUsers)
        {
            if (user.ID == userID)
                return user;
        }

        return null;
    }

    /// <summary>
    /// The local callbacks capture the user object itself, so the name is written onto the same
    /// instance stored in ConnectedChatUsers. On failure Name stays unset and displays keep falling
    /// back to the ID.
    /// </summary>
    private void FetchUserName(ChatUserInfo user)
    {
        var spaceClient = SpacesPlatformClient.instance;
        void OnGotResult(SpacesPlatformClient.ApiMessage msg)
        {
            // Only the first returned app user is used; an empty or null result is treated as not
            // found.
            if (msg.app_users == null || msg.app_users.Length == 0 || msg.app_users[0] == null)
            {
                Debug.LogError("Failed to find username for " + user.ID);
                return;
            }

            user.Name = msg.app_users[0].username;
        }

        void OnFailed(string msg)
        {
            Debug.LogError("Failed to find username for " + user.ID);
        }

        spaceClient.FindUsers(OnGotResult, OnFailed, user.ID);
    }

    /// <summary>
    /// Send room invitations to multiple users via private messages.
    /// </summary>
    /// <param name="users">List of users to invite</param>
    /// <param name="roomInfo">Room information to include in invitation</param>
    public void SendRoomInvitations(List<ChatUserInfo> users, RoomInviteInfo roomInfo)
    {
        if (roomInfo == null)
        {
            Debug.LogError("Cannot send invitations: roomInfo is null");
            return;
        }

        // The string is built once and sent to every user. A receiver routes it to
        // HandleRoomInvitation only when it starts with "ROOM_INVITE|".
        string invitationMessage = roomInfo.ToInviteString();

        foreach (var user in users)
        {
            Debug.Log($"Sending room invitation to {user.NameOrID}: {invitationMessage}");
            
            // A failure is caught per recipient, so the remaining users are still invited.
            try
            {
                chatClient.SendPrivateMessage(user.ID, invitationMessage);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"Failed to send invitation to {user.NameOrID}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Request a user's current location.
    /// </summary>
    public void RequestUserLocation(ChatUserInfo user)
    {
        // The reply arrives later as a "ROOM_INFO_RESPONSE|" private message, and
        // HandleLocationInfoResponse joins that room automatically. A send failure is shown in the
        // chat as well as logged.
        try
        {
            chatClient.SendPrivateMessage(user.ID, "ROOM_INFO_REQUEST");
            Debug.Log($"Sent location request to {user.NameOrID}");
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"Failed to send location request to {user.NameOrID}: {ex.Message}");
            ShowErrorMessage($"Failed to request location from {user.NameOrID}");
        }
    }

    /// <summary>
    /// Show an error message to the local user.
    /// </summary>
    public void ShowErrorMessage(string error)
    {
        // Wrapped in rich-text color tags and shown locally as a system message; nothing is sent.
        AddSystemMessage("<color=red>Error: " + error + "</color>");
    }

    /// <summary>
    /// Handle incoming room invitation from another user.
    /// </summary>
    private void HandleRoomInvitation(string invitationMessage, ChatUserInfo sender)
    {
        // A failed parse shows up as null from FromInviteString. If the player is already in the
        // target room, only a notice is shown. Otherwise the invitation is accepted without
        // asking: the notification appears, RoomInvitationReceived fires, and the join starts, in
        // that order.
        Debug.Log($"Processing room invitation from {sender.NameOrID}");
        
        RoomInviteInfo inviteInfo = RoomInviteInfo.FromInviteString(invitationMessage);
        if (inviteInfo == null)
        {
            Debug.LogError("Failed to parse room invitation");
            return;
        }

        // Check if already in the target room
        if (RoomController.instance.IsInRoom(inviteInfo))
        {
            Debug.Log($"Already in target room {inviteInfo.identifier}, ignoring invitation");
            ShowAlreadyInRoomNotification(sender, inviteInfo, false);
            return;
        }

        // Show teleporting message immediately when accepting invitation
        ShowTeleportingNotification(sender, inviteInfo);

        // Notify listeners about the invitation
        RoomInvitationReceived?.Invoke(this, inviteInfo, sender);

        // Auto-join the room
        RoomController.instance.JoinRoom(inviteInfo);
    }

    /// <summary>
    /// Handle location info request from another user.
    /// </summary>
    private void HandleLocationInfoRequest(ChatUserInfo requester)
    {
        // Any user who sends the request token gets an answer, unless the current room cannot be
        // determined.
        Debug.Log($"Processing location info request from {requester.NameOrID}");
        
        RoomInviteInfo currentRoomInfo = GetCurrentRoomInfo();
        if (currentRoomInfo == null)
        {
            Debug.LogWarning($"Cannot respond to location request from {requester.NameOrID}: unable to determine current room");
            return;
        }

        // The reply is the prefix plus JsonUtility JSON of the current RoomInviteInfo;
        // HandleLocationInfoResponse on the requester removes the prefix and parses the rest.
        string locationMessage = "ROOM_INFO_RESPONSE|" + JsonUtility.ToJson(currentRoomInfo);
        
        try
        {
            chatClient.SendPrivateMessage(requester.ID, locationMessage);
            Debug.Log($"Sent location info to {requester.NameOrID}: {currentRoomInfo.GetDisplayName()}");
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"Failed to send location info to {requester.NameOrID}: {ex.Message}");
        }
    }

    /// <summary>
    /// Handle location info response from another user.
    /// </summary>
    private void HandleLocationInfoResponse(string responseMessage, ChatUserInfo sender)
    {
        Debug.Log($"Processing location info response from {sender.NameOrID}");
        
        // The prefix is 19 characters, so "ROOM_INFO_RESPONSE|{...}" leaves "{...}" for the JSON
        // parser.
        string jsonData = responseMessage.Substring("ROOM_INFO_RESPONSE|".Length);
        
        RoomInviteInfo inviteInfo = null;
        // Malformed JSON throws, and is logged and dropped; an empty result is handled by the null
        // check below.
        try
        {
            inviteInfo = JsonUtility.FromJson<RoomInviteInfo>(jsonData);
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"Failed to parse location info response: {ex.Message}");
            return;
        }

        if (inviteInfo == null)
        {
            Debug.LogError("Failed to parse location info response");
            return;
        }

        // Check if already in the target room
        if (RoomController.instance.IsInRoom(inviteInfo))
        {
            Debug.Log($"Already in target room {inviteInfo.identifier}, ignoring location info");
            ShowAlreadyInRoomNotification(sender, inviteInfo, true);
            return;
        }

        // Show joining message immediately when accepting location info
        ShowJoiningNotification(sender, inviteInfo);
        
        // Reached only after the already-in-room check, so the join runs only for a different
        // room.
        RoomController.instance.JoinRoom(inviteInfo);
    }

    /// <summary>
    /// Get current room information for location responses.
    /// </summary>
    public RoomInviteInfo GetCurrentRoomInfo()
    {
        // Returns null when RoomController cannot describe the current room;
        // HandleLocationInfoRequest relies on that to skip replying.
        return RoomController.instance.GetCurrentRoomInfo();
    }

    /// <summary>
    /// Check if the local user is a host or a moderator.
    /// </summary>
    public bool IsLocalUserHostOrModerator()
    {
        // False without an event user. Participants are false even when they may send event
        // messages.
        return _localEventUser != null && (_localEventUser.IsHost || _localEventUser.IsModerator);
    }

    #region Notification Methods
    private void ShowAlreadyInRoomNotification(ChatUserInfo sender, RoomInviteInfo roomInfo, bool isJoining)
    {
        string popupMessage;
        string chatMessage;

        // isJoining is true for location responses and false for invitations, which picks the
        // wording.
        if (isJoining)
        {
            popupMessage = $"You're already at {sender.NameOrID}'s location";
            chatMessage = $"<color=yellow>You're already at <b>{sender.NameOrID}</b>'s location</color>";
        }
        else
        {
            popupMessage = $"{sender.NameOrID} called you, but you're already in this room";
            chatMessage = $"<color=yellow><b>{sender.NameOrID}</b> called you, but you're already in this room</color>";
        }

        ShowNotification(popupMessage, chatMessage, true);
    }

    private void ShowTeleportingNotification(ChatUserInfo sender, RoomInviteInfo roomInfo)
    {
        // The popup uses the short room type name; the chat line uses the fuller display name with
        // the sender in bold.
        var roomType = roomInfo.GetRoomTypeName();
        var popupMessage = $"{sender.NameOrID} is calling you to their {roomType}...";
        var chatMessage = $"<color=yellow><b>{sender.NameOrID}</b> is calling you to their {roomInfo.GetDisplayName()}...</color>";

        ShowNotification(popupMessage, chatMessage, true);
    }

    private void ShowJoiningNotification(ChatUserInfo sender, RoomInviteInfo roomInfo)
    {
        var roomType = roomInfo.GetRoomTypeName();
        var popupMessage = $"Joining {sender.NameOrID} at their {roomType}...";
        var chatMessage = $"<color=yellow>Joining <b>{sender.NameOrID}</b> at their {roomInfo.GetDisplayName()}...</color>";

        ShowNotification(popupMessage, chatMessage, true);
    }

    /// <summary>
    /// The popup is looked up on each call and is optional; the chat part always runs. It adds the
    /// same kind of system message as AddSystemMessage. Sound and unread counting happen only when
    /// playSound is true, which every caller passes.
    /// </summary>
    private void ShowNotification(string popupMessage, string chatMessage, bool playSound)
    {
        var infoPopup = FindObjectOfType<Spaces.Common.InfoPopup>();
        if (infoPopup != null)
            infoPopup.ShowText(popupMessage, 3.0f);

        var systemMessage = new ChatMessage(new ChatUserInfo("system", "System"), "", MessageTarget.None, DateTime.Now, chatMessage);
        ChatMessages.Add(systemMessage);
        messagesReceived?.Invoke(this, new[] { systemMessage });

        // Play notification sound for room entry.
        if (playSound)
        {
            // The private-message clip doubles as the notification sound.
            _audioSource.PlayOneShot(privateChatReceivedSound);

            if (!ChatVisible)
                UnreadMessages++;
        }
    }
    #endregion
    #endregion // Private Utility Methods
    /// <summary>
    /// The Photon Chat application ID that OnRoomLoaded passes to Connect; it is static, so every
    /// instance uses the same value.
    /// </summary>
    private static string appIDChat = "YOUR_PHOTON_CHAT_APP_ID";
}
