/*
 * Drives the app's main scene through a scripted engine runner and checks the chat behaviour that
 * a user sees. Each test first calls Enter, which seeds the platform server with three event
 * users, loads the scene, logs in through the welcome dialogs if a user is given, enters the
 * meeting room and opens the chat panel. It then plays remote chat users with "chat" commands
 * (join, leave, message) and inspects the ChatController singleton, the message rows, the played
 * one-shot sounds and the runtime log. Dispose stops the server, resets the runtime and deletes
 * the per-test data folder, so no state carries over between tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Melritec.Spaces.Platform;
using Newtonsoft.Json.Linq;
using Platform.StandIn;
using Spaces;
using Spaces.Chat;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Area 6 (chat): the app's main scene enters the example seed's meeting room, its chat client
/// joins the room's channel (and the event's, for event users) on the chat stand-in, and remote
/// chat users talk to it through the host's <c>chat</c> commands. The event EVENT1 has bob (host),
/// carl (participant) and mona (moderator); the settings enable the event chat.
/// </summary>
public class ChatTests : EngineTest, IDisposable
{
    const string Welcome = "Rigs/Desktop/StartMenu/StartWelcomeRegister";
    const string Dialog = "Canvas/ModalInputDialog";
    const string Input = "Canvas/Chat/Input";
    /// <summary>
    /// A room invitation naming campus, a multi-user room other than the meeting room, so accepting
    /// it visibly changes rooms; the join test reuses the text after the "|" as a room info
    /// response.
    /// </summary>
    const string Invite = "ROOM_INVITE|{\"roomType\":0,\"identifier\":\"campus\",\"assetBundleIdentifier\":\"campus\",\"isMultiUser\":true,\"sessionSuffix\":\"\"}";

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder; the "N" format
    /// gives 32 hex digits without dashes.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), "chat-" + Guid.NewGuid().ToString("N"));
    PlatformServer server;

    public void Dispose()
    {
        // server stays null when a test never calls Enter (the user search test loads its own
        // scene), so only the reset and cleanup run then.
        server?.Stop();
        Runtime.Reset();
        if (Directory.Exists(data)) Directory.Delete(data, true);
    }

    /// <summary>
    /// Resolved on every access, so it always reads the controller of the scene that is currently
    /// loaded; using it before Enter has loaded a scene has nothing to resolve.
    /// </summary>
    static ChatController Chat => Singleton<ChatController>.Instance;

    /// <summary>
    /// Matches substrings of any line logged since the runtime was last reset, so a negative check
    /// fails if the text appeared at any earlier point in the same test.
    /// </summary>
    static bool Logged(string text) => Runtime.Log.Any(l => l.Contains(text));

    /// <summary>
    /// LINQ Last throws if no message has been received or posted yet.
    /// </summary>
    static ChatMessage Last => Chat.ChatMessages.Last();

    /// <summary>
    /// Takes the first sound manager found in the scene; OneShots lists the clips played through
    /// PlayOneShot, newest last.
    /// </summary>
    static AudioSource Sounds => UnityEngine.Object.FindObjectOfType<Fusion.Addons.Feedback.SoundManager>().GetComponent<AudioSource>();

    /// <summary>
    /// Reads a private instance field of the controller by name; if that field is renamed, GetField
    /// returns null and the GetValue call throws.
    /// </summary>
    static AudioClip Clip(string field) => (AudioClip)typeof(ChatController).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Chat);

    /// <summary>
    /// Starts the platform stand-in and the main scene (settings lines appended), logs in as the
    /// event user (none: a guest) and enters the meeting room, then opens the chat panel.
    /// </summary>
    void Enter(string user = null, string settings = "")
    {
        // The seed callback replaces the users of the first event; the event chat setting and then
        // the caller's extra settings are appended after the returned scene, so a later line can
        // override an earlier one.
        string scene = StartPlatform(data, seed => seed["events"][0]["users"] = JArray.Parse(@"[{""username"":""bob"",""login_code"":""4711"",""role"":""host""},
            {""username"":""carl"",""login_code"":""1234"",""role"":""participant""},{""username"":""mona"",""login_code"":""5555"",""role"":""moderator""}]"),
            out server) + "\nset Settings enableEventChat true\n" + settings;
        Load("Main_XR_Fusion", scene);
        Run("wait 3");
        // With no user the welcome dialogs are skipped and the session stays a guest.
        if (user != null)
        {
            // Any name other than the host or the participant gets the moderator's login code.
            string code = user == "bob" ? "4711" : user == "carl" ? "1234" : "5555";
            // Each welcome step opens a modal dialog, types the answer into it and confirms; the
            // steps run in order (event code, then username, then login code), with a one-second
            // wait after each.
            foreach (var (step, answer) in new[] { ("StartEditEventCode", "EVENT1"), ("StartEditUsername", user), ("StartEditLoginCode", code) })
                Run("call " + Welcome + " WelcomeUI." + step + "\ntype " + Dialog + "/desktopDialog/inputField \"" + answer + "\"\ncall " + Dialog + " ModalInputDialog.OnOK\nwait 1");
            Run("wait 3");
        }
        // The true argument makes the room multi-user; the single-user test passes false here and
        // gets the single-user error. The eight-second wait covers loading the room and
        // subscribing to its channel.
        Run("call RoomController RoomController.EnterLocation \"meetingroom\" true null false\nwait 8");
        Run("call Canvas/PlayerMenu PlayerMenu.OpenChatPanel\nframes 1");
    }

    /// <summary>Bob's room with carl in its chat (and the event's), as seen by bob.</summary>
    void BobWithCarl()
    {
        Enter("bob");
        // The remote user joins both channels before any message is sent, so the controller
        // already knows this sender and the "heard by" parts of the send log list it.
        Run("chat join Carl EventChat:EVENT1\nchat join Carl meetingroom\nframes 3");
    }

    /// <summary>
    /// Counts the message rows in the chat view, one child per displayed message.
    /// </summary>
    static int Rows => Values.FindByPath("Canvas/Chat/Messages/_contentParent").transform.childCount;

    /// <summary>
    /// Counts back from the newest row: with 50 rows, RowText(0) reads child 49 and RowText(49)
    /// reads child 0, the oldest row shown.
    /// </summary>
    static string RowText(int fromEnd) => Values.FindByPath("Canvas/Chat/Messages/_contentParent").transform
        .GetChild(Values.FindByPath("Canvas/Chat/Messages/_contentParent").transform.childCount - 1 - fromEnd).Find("_messageText").GetComponent<TMP_Text>().text;

    // 6.1
    [Fact]
    public void Entering_a_room_joins_its_chat_channel_and_leaving_closes_the_client()
    {
        Enter();
        Assert.True(Chat.ConnectedToServer);
        Assert.True(Chat.IsRoomChatAvailable);
        // The subscription log line uses a CRLF between the header and the channel name.
        Assert.True(Logged("Subscribed to:\r\nmeetingroom"));
        Assert.True(Values.FindByPath("Canvas/ChatToggle").activeSelf);
        Run("call RoomController RoomController.GotoStartroom false\nwait 1");
        Assert.True(Logged("Closing Chat client..."));
    }

    // 6.2
    [Fact]
    public void An_event_user_joins_the_event_chat_too()
    {
        Enter("bob");
        Assert.True(Logged("Subscribed to:\r\nEventChat:EVENT1"));
        Assert.True(Chat.IsGlobalChatAvailable);
        Assert.True(Chat.CanSendGlobalMessages);
    }

    // 6.3
    [Fact]
    public void A_room_message_is_shown_with_name_and_time_counted_and_sounded()
    {
        BobWithCarl();
        // The player menu is closed first, so the message arrives while the chat is hidden and is
        // counted as unread.
        Run("call Canvas/PlayerMenu PlayerMenu.Close\nchat Carl meetingroom Hello there\nframes 3");
        // The text must end with this line: a newline, the platform name in lower case, a
        // two-digit hour and minute followed by "Uhr", then the message text.
        Assert.Matches(@"\ncarl, \d\d:\d\d Uhr: Hello there$", Chat.FormattedChatText);
        Assert.Equal(1, Chat.UnreadMessages);
        Assert.Equal(Clip("publicChatReceivedSound"), Sounds.OneShots.Last());
        Assert.Equal(MessageTarget.CurrentRoom, Last.MessageTarget);
        Assert.Equal("Hello there", Last.Text);
    }

    // 6.3: a sender the client has not heard subscribe is added and its name looked up
    [Fact]
    public void An_unknown_sender_is_added_and_named_from_the_platform()
    {
        Enter("bob");
        // No join comes first, so the message comes from an unknown sender; the extra frames give
        // the platform name lookup time to finish.
        Run("chat Carl meetingroom Hi\nframes 5");
        Assert.True(Logged("Message from unknown user received"));
        Assert.Equal("carl", Chat.GetUserinfo("Carl").Name);
    }

    // 6.4
    [Fact]
    public void Users_joining_and_leaving_the_event_chat_are_tracked()
    {
        Enter("bob");
        ChatUserInfo joined = null, left = null;
        Chat.userJoinedChat += (c, u) => joined = u;
        Chat.userLeftChat += (c, u) => left = u;
        Run("chat join Carl EventChat:EVENT1\nframes 2");
        Assert.Equal("Carl", joined.ID);
        Assert.Contains(Chat.ConnectedChatUsers, u => u.ID == "Carl");
        Run("chat leave Carl\nframes 2");
        // Assert.Same shows that the leave event passes the same ChatUserInfo instance that the
        // join event created.
        Assert.Same(joined, left);
        Assert.DoesNotContain(Chat.ConnectedChatUsers, u => u.ID == "Carl");
    }

    // 6.5
    [Fact]
    public void A_private_message_arrives_with_the_private_sound()
    {
        BobWithCarl();
        // An "@" followed by the local username turns the message into a private one addressed to
        // the local user.
        Run("chat Carl @bob psst\nframes 2");
        var message = Assert.IsType<PrivateChatMessage>(Last);
        Assert.Equal("Carl", message.Sender.ID);
        Assert.Equal("bob", message.Receiver.ID);
        Assert.Equal("psst", message.Text);
        Assert.Equal(Clip("privateChatReceivedSound"), Sounds.OneShots.Last());
    }

    // 6.6
    [Fact]
    public void Messages_go_to_the_room_the_event_or_one_user_and_commands_are_not_sent()
    {
        BobWithCarl();
        // The target defaults to the current room; the send log names the channel and lists the
        // subscribers who receive the message.
        Run("call ChatController ChatController.SubmitMessage \"to the room\"\nframes 2");
        Assert.True(Logged("[Chat] bob -> meetingroom: to the room (heard by Carl)"));
        Chat.SetMessageTargetToPublic();
        Run("call ChatController ChatController.SubmitMessage \"to the event\"\nframes 2");
        Assert.True(Logged("[Chat] bob -> EventChat:EVENT1: to the event (heard by Carl)"));
        Chat.SetMessageTargetToUser(Chat.GetUserinfo("Carl"));
        Run("call ChatController ChatController.SubmitMessage \"just you\"\nframes 2");
        Assert.True(Logged("[Chat] bob -> @Carl: just you"));
        // The sender's own private message is echoed into its list as a PrivateChatMessage
        // addressed to the receiver.
        var echo = Assert.IsType<PrivateChatMessage>(Last);
        Assert.Equal("Carl", echo.Receiver.ID);
        // Commands are handled locally, so no send log line appears even while a private target is
        // selected.
        Run("call ChatController ChatController.SubmitMessage \"/help\"\nframes 2");
        Assert.False(Logged("[Chat] bob -> @Carl: /help"));
    }

    // 6.7
    [Fact]
    public void Choosing_a_target_tells_the_listeners()
    {
        BobWithCarl();
        int changes = 0;
        Chat.messageTargetChanged += c => changes++;
        Chat.SetMessageTargetToUser(Chat.GetUserinfo("Carl"));
        Assert.Equal(MessageTarget.SpecificUser, Chat.CurrentMessageTarget);
        Assert.Equal("Carl", Chat.TargetUser.ID);
        Chat.SetMessageTargetToPublic();
        Assert.Equal(MessageTarget.CurrentEvent, Chat.CurrentMessageTarget);
        Chat.SetMessageTargetToRoom();
        Assert.Equal(MessageTarget.CurrentRoom, Chat.CurrentMessageTarget);
        // Each of the three setters raises messageTargetChanged once; the first call changes the
        // target from the room to the user, so all three are real changes.
        Assert.Equal(3, changes);
    }

    // 6.8
    [Fact]
    public void Showing_the_chat_clears_the_unread_count_and_a_focus_request_focuses_the_bar()
    {
        BobWithCarl();
        Run("chat Carl meetingroom one\nchat Carl meetingroom two\nframes 2");
        Assert.Equal(2, Chat.UnreadMessages);
        int shown = 0;
        Chat.visibilityChagned += c => shown++;
        // Making the chat visible resets the unread count and raises visibilityChagned exactly
        // once.
        Chat.ChatVisible = true;
        Assert.Equal(0, Chat.UnreadMessages);
        Assert.Equal(1, shown);
        Chat.RequestInputFocus();
        Assert.True(Find<TMP_InputField>(Input + "/_textInput").isFocused);
    }

    // 6.9
    [Fact]
    public void System_and_error_lines_are_posted_locally()
    {
        Enter("bob");
        Chat.AddSystemMessage("Welcome");
        Assert.Equal("Welcome", RowText(0));
        // A system row is tinted with the view's systemMessageColor; an error row instead carries
        // its red colour inside the text as a rich-text tag.
        Assert.Equal(Find<ChatMessagesViewUI>("Canvas/Chat/Messages").systemMessageColor,
            Values.FindByPath("Canvas/Chat/Messages/_contentParent").transform.GetChild(Rows - 1).Find("_messageText").GetComponent<TMP_Text>().color);
        Chat.ShowErrorMessage("Oops");
        Assert.Equal("<color=red>Error: Oops</color>", RowText(0));
    }

    // 6.10
    [Fact]
    public void A_host_gets_the_command_help()
    {
        Enter("bob");
        Run("call ChatController ChatController.SubmitMessage \"/help\"\nframes 1");
        // The help text is posted locally by a sender named System and is never sent to the
        // channel.
        Assert.StartsWith("<b>Available Commands (Hosts Only):</b>", Last.Text);
        Assert.Equal("System", Last.Sender.Name);
    }

    // 6.11
    [Fact]
    public void Call_all_invites_the_others_and_an_invitation_received_takes_one_there()
    {
        BobWithCarl();
        Run("call ChatController ChatController.SubmitMessage \"/callall\"\nframes 2");
        // /callall sends a private ROOM_INVITE to every other user in the channel. The JSON
        // describes the sender's current room, and the reply line counts the users called (one
        // here).
        Assert.True(Logged("[Chat] bob -> @Carl: ROOM_INVITE|{\"roomType\":0,\"identifier\":\"meetingroom\",\"assetBundleIdentifier\":\"meetingroom\",\"isMultiUser\":true,\"sessionSuffix\":\"\"}"));
        Assert.Equal("Calling 1 user(s) to your room", Last.Text);

        Run("chat Carl @bob " + Invite + "\nframes 2");
        // The notice is found by the sender ID "system", not by the latest message, so other lines
        // posted after it do not matter.
        Assert.Contains("is calling you to their", Chat.ChatMessages.Last(m => m.Sender.ID == "system").Text);
        Run("wait 8");
        // After the wait, the room named in the received invitation is loaded and its channel
        // subscribed, which shows that accepting the invite moved the local user.
        Assert.Equal("campus", RoomLoadingHelper.Instance.assetBundleName);
        Assert.True(Logged("Subscribed to:\r\ncampus"));
    }

    // 6.11: /call and /callparticipants
    [Fact]
    public void Call_invites_the_user_of_the_private_chat_and_call_participants_the_others()
    {
        BobWithCarl();
        Chat.SetMessageTargetToUser(Chat.GetUserinfo("Carl"));
        Run("call ChatController ChatController.SubmitMessage \"/call\"\nframes 2");
        Assert.True(Logged("[Chat] bob -> @Carl: ROOM_INVITE|"));
        // /call addresses only the current private target and names it by its platform name.
        Assert.Equal("Calling carl to your room", Last.Text);
        Run("call ChatController ChatController.SubmitMessage \"/callparticipants\"\nframes 2");
        // Only users with the participant role are counted: the remote user here is the seeded
        // participant, giving 1.
        Assert.Equal("Calling 1 participant(s) to your room", Last.Text);
    }

    // 6.12
    [Fact]
    public void Join_asks_for_the_users_room_and_the_answer_takes_one_there()
    {
        BobWithCarl();
        Chat.SetMessageTargetToUser(Chat.GetUserinfo("Carl"));
        Run("call ChatController ChatController.SubmitMessage \"/join\"\nframes 2");
        Assert.True(Logged("[Chat] bob -> @Carl: ROOM_INFO_REQUEST"));
        // Substring drops the 12-character "ROOM_INVITE|" prefix, so the response carries the same
        // campus room JSON as the invitation.
        Run("chat Carl @bob ROOM_INFO_RESPONSE|" + Invite.Substring("ROOM_INVITE|".Length) + "\nframes 2");
        Assert.Contains("Joining <b>carl</b>", Chat.ChatMessages.Last(m => m.Sender.ID == "system").Text);
        Run("wait 8");
        Assert.Equal("campus", RoomLoadingHelper.Instance.assetBundleName);
    }

    // 6.12: the other side
    [Fact]
    public void A_room_info_request_is_answered_with_the_current_room()
    {
        BobWithCarl();
        Run("chat Carl @bob ROOM_INFO_REQUEST\nframes 2");
        // A room info request is answered automatically with a private response that describes the
        // room the local user is in.
        Assert.True(Logged("[Chat] bob -> @Carl: ROOM_INFO_RESPONSE|{\"roomType\":0,\"identifier\":\"meetingroom\",\"assetBundleIdentifier\":\"meetingroom\",\"isMultiUser\":true,\"sessionSuffix\":\"\"}"));
    }

    // 6.13
    [Fact]
    public void A_sender_without_a_platform_name_is_shown_by_id()
    {
        BobWithCarl();
        Run("chat Zed meetingroom hi\nframes 3");
        // The sender has no platform account, so NameOrID falls back to its ID, and the name
        // column of the row shows that ID.
        Assert.Equal("Zed", Last.Sender.NameOrID);
        Assert.Equal("Zed", Values.FindByPath("Canvas/Chat/Messages/_contentParent").transform.GetChild(Rows - 1).Find("_nameText").GetComponent<TMP_Text>().text);
    }

    // 6.14
    [Fact]
    public void The_history_shows_at_most_fifty_missed_messages_then_appends_and_trims()
    {
        BobWithCarl();
        // The chat object is deactivated while the messages arrive, so on reopening the view must
        // rebuild its rows from the stored history.
        Run("call Canvas/PlayerMenu PlayerMenu.Close\nset Canvas/Chat GameObject.active false");
        for (int i = 1; i <= 60; i++) Run("chat Carl meetingroom m" + i);
        Run("frames 2\ncall Canvas/PlayerMenu PlayerMenu.OpenChatPanel\nframes 1");
        // Of 60 stored messages, only the newest 50 are shown: m60 is the newest row and m11 (60 -
        // 50 + 1) is the oldest.
        Assert.Equal(50, Rows);
        Assert.Equal("m60", RowText(0));
        Assert.Equal("m11", RowText(49));
        Run("chat Carl meetingroom m61\nframes 2");
        // A new message while the view is open is appended and the oldest row is dropped, keeping
        // the count at 50; a scroll position of 0 is the bottom.
        Assert.Equal(50, Rows);
        Assert.Equal("m61", RowText(0));
        Assert.Equal(0f, Find<ScrollRect>("Canvas/Chat/Messages").verticalNormalizedPosition);
    }

    // 6.15
    [Fact]
    public void The_bar_sends_trimmed_text_and_clears_blank_is_blocked()
    {
        BobWithCarl();
        // Leading and trailing spaces are trimmed before sending, and the input field is cleared
        // afterwards.
        Run("type " + Input + "/_textInput \"  hello room  \"\nclick " + Input + "/_submitButton\nframes 2");
        Assert.True(Logged("[Chat] bob -> meetingroom: hello room (heard by Carl)"));
        Assert.Equal("", Find<TMP_InputField>(Input + "/_textInput").text);
        Run("type " + Input + "/_textInput \"   \"");
        Assert.False(Find<Button>(Input + "/_submitButton").interactable);
        // The number of send log lines is taken before the click, so the check proves that
        // clicking the disabled button sent nothing new.
        int sent = Runtime.Log.Count(l => l.Contains("[Chat] bob ->"));
        Run("click " + Input + "/_submitButton\nframes 2");
        Assert.Equal(sent, Runtime.Log.Count(l => l.Contains("[Chat] bob ->")));
    }

    // 6.16
    [Fact]
    public void The_dropdown_picks_the_room_a_user_from_the_search_or_the_venue()
    {
        BobWithCarl();
        // Deactivating and reopening the panel rebuilds the target dropdown; a host gets three
        // options: the room, a user pick, and the event.
        Run("call Canvas/PlayerMenu PlayerMenu.Close\nset Canvas/Chat GameObject.active false\ncall Canvas/PlayerMenu PlayerMenu.OpenChatPanel\nframes 1");
        Assert.Equal(3, Find<TMP_Dropdown>(Input + "/_targetDropdown").options.Count);
        Run("select " + Input + "/_targetDropdown 2\nframes 1");
        Assert.Equal(MessageTarget.CurrentEvent, Chat.CurrentMessageTarget);
        // Option 1 opens the user search instead of setting a target; after a focus request the
        // dropdown shows index 2 again, the event target that is still current.
        Run("select " + Input + "/_targetDropdown 1\nframes 1");
        Chat.RequestInputFocus();
        Assert.Equal(2, Find<TMP_Dropdown>(Input + "/_targetDropdown").value);
        Run("select " + Input + "/_targetDropdown 1\nframes 1");
        Assert.True(Values.FindByPath("Canvas/Chat/UserSearch").activeSelf);
        Transform results = Values.FindByPath("Canvas/Chat/UserSearch/_resultsParent").transform;
        // The local user is left out of the search results, so only the other channel user
        // remains.
        Assert.Equal(1, results.childCount); // carl, not bob himself
        Run("type Canvas/Chat/UserSearch/_searchInput \"car\"\nframes 1");
        Assert.Equal(MessageTarget.SpecificUser, Chat.CurrentMessageTarget);
        // Typing a query that matches a single user picks it as the private target; the target
        // label shows the bold name followed by the ID in brackets.
        Assert.Equal("<b>carl</b> (Carl)", Find<TMP_Text>(Input + "/_privateMessageTargetText").text);
        Run("click " + Input + "/_exitPrivateMessageButton\nframes 1");
        Assert.Equal(MessageTarget.CurrentRoom, Chat.CurrentMessageTarget);
    }

    // 6.17
    [Fact]
    public void The_chat_button_of_a_players_row_opens_a_private_chat_with_that_player()
    {
        BobWithCarl();
        // Simulates a networked player joining and sets its avatar's username and display name;
        // the ten frames let the player list build its row.
        Run("remote join Carl\nframes 2\nremote set Carl \"Player(Carl)\" SpacesAvatarSyncFusion.PlayerInfoRef.UniqueUsername \"Carl\"\n"
            + "remote set Carl \"Player(Carl)\" SpacesAvatarSyncFusion.PlayerInfoRef.PlayerName \"carl\"\nframes 10");
        // Last is used in case the player list holds more than one row with that name.
        Button chatButton = Values.FindByPath("Canvas/PlayerMenu/Players/parent").GetComponentsInChildren<PlayerInfo>()
            .Last(row => row.transform.Find("nameObject").GetComponent<TMP_Text>().text == "carl").transform.Find("openPrivateTextChatButton").GetComponent<Button>();
        // The chat is deactivated first, so the assertions show that the row's button shows the
        // chat again on its own.
        Run("set Canvas/Chat GameObject.active false");
        chatButton.onClick.Invoke();
        Run("frames 1");
        Assert.True(Chat.ChatVisible);
        Assert.True(Values.FindByPath("Canvas/Chat").activeSelf);
        Assert.Equal(MessageTarget.SpecificUser, Chat.CurrentMessageTarget);
        Assert.Equal("Carl", Chat.TargetUser.ID);
        Assert.Equal("<b>carl</b> (Carl)", Find<TMP_Text>(Input + "/_privateMessageTargetText").text);
        Assert.True(Find<TMP_InputField>(Input + "/_textInput").isFocused);
    }

    // 6.18
    [Fact]
    public void The_toggle_button_and_Return_show_and_hide_the_chat()
    {
        BobWithCarl();
        Run("click Canvas/ChatToggle\nframes 1");
        Assert.True(Chat.ChatVisible);
        Assert.True(Values.FindByPath("Canvas/ChatToggle/activeIcon").activeSelf);
        // Return toggles the chat, and the toggle's isOn and its active and inactive icons follow
        // the visibility.
        Run("key Return\nframes 1");
        Assert.False(Chat.ChatVisible);
        Assert.False(Values.FindByPath("Canvas/Chat").activeSelf);
        Assert.False(Find<UnityEngine.UI.Toggle>("Canvas/ChatToggle").isOn);
        Assert.True(Values.FindByPath("Canvas/ChatToggle/inactiveIcon").activeSelf);
        Run("key Return\nframes 1");
        Assert.True(Chat.ChatVisible);
        Assert.True(Values.FindByPath("Canvas/Chat").activeSelf);
    }

    // 6.19
    [Fact]
    public void The_user_search_test_writes_what_was_picked_or_cancelled()
    {
        // Builds a minimal scene with a search UI and a test component that fills in its results,
        // with no platform or chat controller.
        Load("Search", @"
object Search ChatUserSearchUI
object Search/_resultPrefab Button
object Search/_resultPrefab/Label TextMeshProUGUI
set Search/_resultPrefab GameObject.active false
object Tester Spaces.Testing.ChatUserSearchTest
set Tester Spaces.Testing.ChatUserSearchTest.searchUI @Search
");
        Run("frames 1");
        // The test component fills the search with 20 results at startup.
        Assert.Equal(20, Values.FindByPath("Search/_resultsParent").transform.childCount);
        Run("type Search/_searchInput \"same\"\nframes 1");
        // A query with a single match picks it, writes the result text and hides the search.
        Assert.Equal("User: userD#1234 Name: Same", Result());
        Assert.False(Values.FindByPath("Search").activeSelf);
        Run("set Search GameObject.active true\nframes 1\nkey Escape\nframes 1");
        Assert.Equal("Cancelled search", Result());

        // Reads the private result field of the test component through reflection.
        static string Result() => (string)typeof(Spaces.Testing.ChatUserSearchTest).GetField("result", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(Find<Spaces.Testing.ChatUserSearchTest>("Tester"));
    }

    // Rules: who may send where

    [Fact]
    public void A_participant_reads_the_event_chat_but_may_not_write_there()
    {
        Enter("carl");
        Assert.True(Chat.IsGlobalChatAvailable);
        // Participants can read the event chat, but without the participants setting they cannot
        // write to it.
        Assert.False(Chat.CanSendGlobalMessages);
        Chat.SetMessageTargetToPublic();
        // The event target is refused, so the target stays on the room, and the dropdown leaves
        // out the event option.
        Assert.Equal(MessageTarget.CurrentRoom, Chat.CurrentMessageTarget);
        Assert.Equal(2, Find<TMP_Dropdown>(Input + "/_targetDropdown").options.Count);
    }

    [Fact]
    public void Participants_may_write_to_the_event_when_the_settings_allow_it()
    {
        // This extra settings line follows enableEventChat in the scene text, so both settings are
        // set.
        Enter("carl", "set Settings enableEventChatForParticipants true\n");
        Assert.True(Chat.CanSendGlobalMessages);
        Chat.SetMessageTargetToPublic();
        Assert.Equal(MessageTarget.CurrentEvent, Chat.CurrentMessageTarget);
    }

    [Fact]
    public void A_guest_has_the_room_chat_only()
    {
        Enter();
        Assert.True(Chat.IsRoomChatAvailable);
        Assert.False(Chat.IsGlobalChatAvailable);
        // A guest holds no event role, so it counts as neither host nor moderator.
        Assert.False(Chat.IsLocalUserHostOrModerator());
    }

    // Rules: command permissions

    [Fact]
    public void A_moderator_may_run_commands()
    {
        Enter("mona");
        Run("call ChatController ChatController.SubmitMessage \"/help\"\nframes 1");
        Assert.StartsWith("<b>Available Commands", Last.Text);
    }

    [Fact]
    public void A_participants_or_guests_command_is_dropped_unsent()
    {
        Enter("carl");
        Run("call ChatController ChatController.SubmitMessage \"/callall\"\nframes 2");
        // The command is dropped with a log line and is neither sent as a room message nor
        // answered with a "Calling" notice.
        Assert.True(Logged("Command ignored: User is not a host"));
        Assert.False(Logged("[Chat] carl -> meetingroom: /callall"));
        Assert.DoesNotContain(Chat.ChatMessages, m => m.Text.Contains("Calling"));
    }

    [Fact]
    public void A_guests_command_is_dropped_too()
    {
        Enter();
        Run("call ChatController ChatController.SubmitMessage \"/help\"\nframes 2");
        Assert.True(Logged("Command ignored: User is not a host"));
        Assert.False(Logged("meetingroom: /help"));
    }

    [Fact]
    public void Call_and_join_need_a_private_chat_and_unknown_commands_are_errors()
    {
        BobWithCarl();
        Run("call ChatController ChatController.SubmitMessage \"/call\"\nframes 1");
        Assert.Equal("<color=red>Error: The /call command can only be used in a private message conversation.</color>", Last.Text);
        Run("call ChatController ChatController.SubmitMessage \"/join\"\nframes 1");
        Assert.Equal("<color=red>Error: The /join command can only be used in a private message conversation.</color>", Last.Text);
        Run("call ChatController ChatController.SubmitMessage \"/dance\"\nframes 1");
        Assert.Equal("<color=red>Error: Unknown command: /dance. Type /help for available commands.</color>", Last.Text);
        // This prefix would match any of the three commands if one had been sent to the room.
        Assert.False(Logged("[Chat] bob -> meetingroom: /"));
    }

    [Fact]
    public void Nobody_is_called_to_a_single_user_room()
    {
        Enter("bob");
        // Entering the room again with false makes it a single-user room; the remote user then
        // joins only the event channel.
        Run("call RoomController RoomController.EnterLocation \"meetingroom\" false null false\nwait 8\nchat join Carl EventChat:EVENT1\nframes 2");
        Run("call ChatController ChatController.SubmitMessage \"/callall\"\nframes 2");
        Assert.Equal("<color=red>Error: Cannot invite users to a single-user room.</color>", Last.Text);
        // No invitation is logged at any point in this test.
        Assert.False(Logged("ROOM_INVITE|"));
    }

    // Rules: invitation parsing

    [Fact]
    public void An_invitation_to_the_room_one_is_in_only_says_so()
    {
        BobWithCarl();
        Run("chat Carl @bob ROOM_INVITE|{\"roomType\":0,\"identifier\":\"meetingroom\",\"assetBundleIdentifier\":\"meetingroom\",\"isMultiUser\":true,\"sessionSuffix\":\"\"}\nframes 2");
        // An invitation to the room that the user is already in only posts a notice and does not
        // start a room change.
        Assert.Contains("called you, but you're already in this room", Last.Text);
        Assert.False(Logged("Joining room via invitation"));
    }

    [Fact]
    public void A_malformed_invitation_is_refused_and_shown_nowhere()
    {
        BobWithCarl();
        // The count is taken before the bad invitation arrives, so the check proves that nothing
        // was added to the list.
        int count = Chat.ChatMessages.Count;
        Run("chat Carl @bob ROOM_INVITE|not json\nframes 2");
        Assert.True(Logged("Failed to parse room invitation"));
        Assert.Equal(count, Chat.ChatMessages.Count);
        Assert.False(Logged("Joining room via invitation"));
    }
}
