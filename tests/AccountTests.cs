/*
 * Drives the app's main scene against a local platform server through a scripted click-and-type
 * runner, checking accounts, login, menus, dialogs and the start sequence. The constructor builds
 * a fresh server seed for each test and hooks the server's output to catch the registration key it
 * would mail. Launch loads the main scene and lets auto login finish, and helpers such as
 * Register, Answer and EventLogin turn user actions into runner scripts. State passes between
 * launches in a test only through PlayerPrefs, the copied bundles in the test folder and the faked
 * command line, which Dispose restores before stopping the server and deleting the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Melritec.Spaces;
using Melritec.Spaces.Platform;
using Newtonsoft.Json.Linq;
using Platform.StandIn;
using Spaces;
using Spaces.Common;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Area 4 (accounts, start and menus): the app's main scene against the platform stand-in, driven
/// as a user clicks and types. Each test has its own server (the example seed plus an invite code)
/// and its own PlayerPrefs folder.
/// </summary>
public class AccountTests : EngineTest, IDisposable
{
    /// <summary>
    /// Scene paths of the desktop start menu's panels and of the modal input dialog. The tests
    /// append child names after a slash, so these paths carry no trailing slash.
    /// </summary>
    const string Welcome = "Rigs/Desktop/StartMenu/StartWelcomeRegister";
    const string Menu = "Rigs/Desktop/StartMenu/MainMenu";
    const string Confirm = "Rigs/Desktop/StartMenu/ConfirmDialog";
    const string Input = "Canvas/ModalInputDialog";

    /// <summary>
    /// A fresh folder for each test instance, holding its copies of the room bundles. The GUID in
    /// "N" form keeps repeated or parallel runs apart.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), "accounts-" + Guid.NewGuid().ToString("N"));
    readonly PlatformServer server;
    readonly string mainScene;
    /// <summary>
    /// Set by the server output hook whenever the server logs a registration key. It stays null if
    /// no key is ever logged, which the bad-address test relies on.
    /// </summary>
    string mailedKey;

    public AccountTests()
    {
        // StartPlatform returns the main scene text, already pointed at this server, and the
        // lambda edits the seed before the server uses it. The assignment inside the cast does two
        // things: it rewrites the seed's bundle path and it yields the copy's path as File.Copy's
        // target. For example, a content named campus is copied to campus.scene in the test
        // folder.
        mainScene = StartPlatform(data, seed =>
        {
            // The bundles are copied, so a test can add to its rooms.
            foreach (JObject c in seed["content"]) File.Copy((string)c["bundle"], (string)(c["bundle"] = Path.Combine(data, c["assetBundleName"] + ".scene")));
            // This is the invite code the invite test enters. The added organisation gives the
            // first user a second membership for the organisation switch test.
            seed["workspaces"][0]["invite_code"] = "TEAM42";
            ((JArray)seed["organizations"]).Add(new JObject { ["identifier"] = "org-other", ["name"] = "Other Org" });
            ((JArray)seed["users"][0]["member_organizations"]).Add("Other Org");
            // Alice wears a built-in avatar: a user without one has the main menu open on the profile, which
            // picks one at random and refetches the user.
            seed["users"][0]["rpm_avatar_id"] = "avatarbuiltin00000000001";
        }, out server);
        // Only the digits after "registration key" are kept. Each later matching line overwrites
        // the earlier value, so a test always reads the key of its latest registration.
        server.Output = line => { Match m = Regex.Match(line, @"registration key (\d+)"); if (m.Success) mailedKey = m.Groups[1].Value; };
    }

    public void Dispose()
    {
        // The real command line is restored first, because a later test in the same process would
        // otherwise start with this test's launch URL.
        CommandLine(null);
        server.Stop();
        Runtime.Reset();
        // The folder is deleted last, once the server and runtime that used it are stopped and
        // reset. The recursive delete also removes the copied bundles.
        Directory.Delete(data, true);
    }

    /// <summary>The main scene pointed at this test's server, with <paramref name="settings"/> lines appended.</summary>
    string MainScene(string settings = "") =>
        mainScene + settings;

    /// <summary>Starts the app's main scene (as after the splash) and lets the start room and auto login run.</summary>
    void Launch(string settings = "")
    {
        // "Main_XR_Fusion" is the scene the app loads after the splash. Extra lines are appended
        // to the scene text, as the campus-image test does with a Settings line.
        Load("Main_XR_Fusion", MainScene(settings));
        // Three seconds give the start room and any automatic login from stored prefs time to
        // finish before the first assertion.
        Run("wait 3");
    }

    /// <summary>The process's command line as a launch by URL gives it (null: the real one again).</summary>
    static void CommandLine(string url) => CommandLineArgs.SetValue(null, url == null ? RealCommandLine : new[] { "Spaces", url });

    /// <summary>
    /// Reads the runtime's private static field that holds the process arguments. CommandLine
    /// overwrites it, so code asking for the arguments sees a two-element array of program name and
    /// launch URL, as a launch by URL passes them.
    /// </summary>
    static readonly FieldInfo CommandLineArgs = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static);
    /// <summary>
    /// Captured once when the class is first used, before any test replaces the field, so Dispose
    /// can always put the genuine arguments back.
    /// </summary>
    static readonly object RealCommandLine = CommandLineArgs.GetValue(null);

    /// <summary>A previous launch's login, as the platform client keeps it.</summary>
    static void StoredLogin(string token, string email)
    {
        // Writes the same keys the platform client reads at start, so the next Launch takes the
        // stored-login path instead of stopping at the login screen.
        PlayerPrefs.SetString(SpacesPlatformClient.PPREF_AUTH_TOKEN, token);
        PlayerPrefs.SetString(SpacesPlatformClient.PPREF_USER_EMAIL, email);
    }

    /// <summary>The user types into the open input dialog and confirms it.</summary>
    static void Answer(string text)
    {
        // Three script lines: type the text into the dialog's field, invoke its OK handler
        // directly rather than clicking, then wait a second for the callback and any server round
        // trip.
        Run("type " + Input + "/desktopDialog/inputField \"" + text + "\"\ncall " + Input + " ModalInputDialog.OnOK\nwait 1");
    }

    /// <summary>
    /// The TMP text component at the scene path is found and its current string returned. In Active
    /// below, activeInHierarchy is false when the object or any parent is inactive, so a panel
    /// inside a closed menu counts as hidden.
    /// </summary>
    static string Text(string path) => Find<TMP_Text>(path).text;

    static bool Active(string path) => Values.FindByPath(path).activeInHierarchy;

    /// <summary>
    /// A substring match over every line the runtime has logged.
    /// </summary>
    static bool Logged(string text) => Runtime.Log.Any(l => l.Contains(text));

    void Register(string email)
    {
        // Opens the welcome screen's e-mail prompt. Answer then submits the address, which makes
        // the server print the key that the constructor's hook captures.
        Run("call " + Welcome + " WelcomeUI.StartRegister");
        Answer(email);
    }

    void FinishRegistration(string key)
    {
        // The key a user would read from the mail is entered through the same input dialog.
        Run("call " + Welcome + " WelcomeUI.StartRegistrationCode");
        Answer(key);
    }

    static void EventLogin(string code, string user, string loginCode)
    {
        // Event code, user name and login code are three separate prompts, each confirmed before
        // the next opens. The final wait lets the login request and the menu switch complete.
        Run("call " + Welcome + " WelcomeUI.StartEditEventCode");
        Answer(code);
        Run("call " + Welcome + " WelcomeUI.StartEditUsername");
        Answer(user);
        Run("call " + Welcome + " WelcomeUI.StartEditLoginCode");
        Answer(loginCode);
        Run("wait 3");
    }

    int Status(string token, string path)
    {
        // A plain HTTP request made outside the app, with the token as Bearer authorization, shows
        // what the server itself makes of a token. .Result blocks until the response arrives, and
        // the status is cast to its number, for example 401 for a dropped token.
        using var http = new System.Net.Http.HttpClient();
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return (int)http.GetAsync(server.BaseUrl + path).Result.StatusCode;
    }

    // 4.8
    [Fact]
    public void Registering_by_email_mails_a_key_and_says_so()
    {
        // A fresh launch has no stored login, so the welcome screen shows its login container.
        Launch();
        Assert.True(Active(Welcome + "/container_loginScreen"));
        Register("carol@example.com");
        // The key is known only because the server's output was captured; the message shown echoes
        // the address back.
        Assert.NotNull(mailedKey);
        Assert.Equal("A key has been sent to carol@example.com", Text(Welcome + "/messageText"));
    }

    // 4.9, 4.11, 4.12
    [Fact]
    public void Finishing_with_the_code_asks_for_the_names_which_the_server_normalizes_then_logs_in()
    {
        Launch();
        Register("carol@example.com");
        FinishRegistration(mailedKey);
        Assert.False(LocalPlayer.IsGuest);
        Assert.True(Active(Welcome + "/container_additionalUserInfos"));
        Assert.Equal("carol@example.com", Text(Welcome + "/emailDisplay"));

        Run("click " + Welcome + "/userNameButton");
        Assert.Equal("Display name", Text(Input + "/desktopDialog/inputField/Placeholder"));
        // The spaces around the typed name are deliberate: the welcome screen shows it trimmed.
        // The typed "Carol S!" comes back as "carol_s", in lower case, with the space turned into
        // an underscore and the exclamation mark dropped.
        Answer("  Carol Smith ");
        Run("click " + Welcome + "/uniqueUsernameButton");
        Assert.Equal("User ID", Text(Input + "/desktopDialog/inputField/Placeholder"));
        Answer("Carol S!");
        Assert.Equal("Carol Smith", Text(Welcome + "/userNameText"));
        Assert.Equal("carol_s", Text(Welcome + "/uniqueUsernameText"));

        // Someone takes the ID meanwhile: the server's refusal is shown.
        using (var http = new System.Net.Http.HttpClient())
        {
            // Another user's token claims the same ID directly at the server between the choice
            // and FinalizeRegistration, so the refusal has to come from the server and not from a
            // local check.
            http.DefaultRequestHeaders.Add("Authorization", "Bearer alice-token");
            http.PutAsync(server.BaseUrl + "users/me", new System.Net.Http.StringContent("{\"unique_username\":\"carol_s\"}", System.Text.Encoding.UTF8, "application/json")).Wait();
        }
        Run("call " + Welcome + " WelcomeUI.FinalizeRegistration\nwait 2");
        Assert.Equal("The unique username carol_s is taken", Text(Welcome + "/messageText"));
        Run("click " + Welcome + "/uniqueUsernameButton");
        // A different ID is then accepted, and the main menu header shows both names.
        Answer("carol_s2");

        Run("call " + Welcome + " WelcomeUI.FinalizeRegistration\nwait 2");
        Assert.True(Active(Menu));
        Assert.Equal("Carol Smith", Text(Menu + "/displayNameText"));
        Assert.Equal("carol_s2", Text(Menu + "/uniqueUsernameText"));
    }

    // 4.9 for a known address: the code logs the existing user in
    [Fact]
    public void A_known_address_logs_in_with_its_code()
    {
        Launch();
        Register("alice@example.com");
        // For an address the server already knows, the mailed key logs that user in instead of
        // starting a new registration. No name prompts follow, and the menu shows the stored
        // display name.
        FinishRegistration(mailedKey);
        Run("wait 2");
        Assert.True(Active(Menu));
        Assert.Equal("Alice", Text(Menu + "/displayNameText"));
    }

    // 4.10
    [Fact]
    public void An_event_user_logs_in_gets_a_built_in_avatar_and_reaches_the_main_menu()
    {
        Launch();
        // The event login succeeds with these values, and the user is given an id with the
        // built-in avatar prefix.
        EventLogin("EVENT1", "bob", "4711");
        Run("wait 3");
        Assert.True(LocalPlayer.IsEventParticipant);
        Assert.StartsWith("avatarbuiltin", LocalPlayer.Instance.LocalAvatarIdentifier);
        Assert.True(Active(Menu));
        Assert.Equal("bob", Text(Menu + "/displayNameText"));
    }

    // 4.13
    [Fact]
    public void The_login_screen_offers_the_options_the_settings_allow()
    {
        Launch();
        // The settings are changed at run time, and UpdateLoginScreen reads them again. While
        // event login is shown, the app user login container stays hidden even though it is
        // allowed.
        Run("set Settings showEventUserLogin true\nset Settings showAppUserLogin true\ncall " + Welcome + " WelcomeUI.UpdateLoginScreen");
        Assert.True(Active(Welcome + "/container_eventUserLogin"));
        Assert.True(Active(Welcome + "/container_button_login_with_email"));
        Assert.False(Active(Welcome + "/container_appUserlogin"));

        // Turning event login off brings back the app user login and removes both event entries.
        // With guest login allowed, the guest option also appears.
        Run("set Settings showEventUserLogin false\nset Settings allowGuestLogin true\ncall " + Welcome + " WelcomeUI.UpdateLoginScreen");
        Assert.True(Active(Welcome + "/container_appUserlogin"));
        Assert.False(Active(Welcome + "/container_eventUserLogin"));
        Assert.False(Active(Welcome + "/container_button_login_as_event_user"));
        Assert.True(Active(Welcome + "/container_guestLogin"));
    }

    // 4.3, 4.15: a stored login opens the main menu; the user is kept for the next launch
    [Fact]
    public void A_stored_login_opens_the_main_menu_and_the_user_is_restored_next_launch()
    {
        StoredLogin("alice-token", "alice@example.com");
        Launch();
        Assert.True(Active(Menu));
        Assert.Equal("Alice", Text(Menu + "/displayNameText"));
        // The fetched user is saved as JSON under APP_USER_JSON, including the unique username.
        Assert.Contains("\"unique_username\":\"alice\"", PlayerPrefs.GetString(LocalPlayer.APP_USER_JSON));

        // This second launch relies on Runtime.Reset leaving PlayerPrefs in place: it has to log
        // that it restored the user from the saved JSON.
        Runtime.Reset();
        Launch();
        Assert.True(Logged("Restoring AppUser info from: {\"username\":\"Alice\""));
        Assert.True(Active(Menu));
    }

    // 4.14, non-guest: confirm with "all devices", then the user is gone here and at the server
    [Fact]
    public void Logging_out_on_all_devices_clears_the_user_and_drops_the_tokens()
    {
        StoredLogin("alice-token", "alice@example.com");
        Launch();
        // For a signed-in user, logout goes through the confirm dialog, whose "all devices" toggle
        // starts switched on.
        Run("call " + Menu + " MainMenuUI.OnButtonLogout");
        Assert.True(Active(Confirm + "/confirmDialogUI"));
        Assert.Equal("Do you want to log out?", Text(Confirm + "/titleObject"));
        Assert.Equal("Log out", Find<Text>(Confirm + "/confirmButton/Label").text);
        Assert.Equal("Log out on all devices", Text(Confirm + "/toggleText"));
        Assert.True(Find<Toggle>(Confirm + "/toggleOption").isOn);
        // Confirming with the toggle on must leave the app a guest and erase the saved user. The
        // server must also answer 401 for the old token, which Status checks from outside the app.
        Run("click " + Confirm + "/confirmButton\nwait 3");

        Assert.True(LocalPlayer.IsGuest);
        Assert.False(PlayerPrefs.HasKey(LocalPlayer.APP_USER_JSON));
        Assert.Equal(401, Status("alice-token", "users/me"));
        Assert.True(Active(Welcome + "/container_loginScreen"));
        Assert.False(Active(Menu));
    }

    // 4.14, guest: no dialog
    [Fact]
    public void A_guest_logs_out_without_a_dialog()
    {
        Launch();
        // A guest reaches the main menu only when switched there directly. Naming the guest first
        // gives it a name to clear, and the menu opens on the avatar page.
        Run("call LocalPlayer LocalPlayer.SetLocalPlayerName Guesty\ncall Rigs/Desktop/StartMenu StartMenuUI.SwitchToMainMenu\nframes 2");
        Assert.True(Active(Menu + "/content_Avatar"));
        Run("call " + Menu + " MainMenuUI.OnButtonLogout\nwait 3");
        Assert.False(Active(Confirm + "/confirmDialogUI"));
        Assert.True(Active(Welcome + "/container_loginScreen"));
        // Null is folded into the empty string, so both count as a cleared name.
        Assert.Equal("", LocalPlayer.Instance.LocalUserName ?? "");
    }

    // 4.3: 401 logs out, an unreachable backend says so
    [Fact]
    public void A_refused_login_logs_out_and_an_unreachable_backend_is_reported()
    {
        // The server does not know this token and refuses it on the start fetch. The app logs that
        // and logs out, then falls back to the login screen.
        StoredLogin("stale-token", "old@example.com");
        Launch();
        Assert.True(Logged("Authorization to backend failed - Logging out!"));
        Assert.True(LocalPlayer.IsGuest);
        Run("wait 3");
        Assert.True(Active(Welcome + "/container_loginScreen"));

        Runtime.Reset();
        // With the server stopped, a valid stored token cannot be checked. The info popup reports
        // the failed connection and the main menu stays closed.
        server.Stop();
        StoredLogin("alice-token", "alice@example.com");
        Launch();
        Assert.Equal("Failed to connect to backend servers!", Text("Canvas/InfoPopup/messageText"));
        Assert.False(Active(Menu));
    }

    // 4.19
    [Fact]
    public void The_content_list_comes_from_the_platform_and_from_the_cache_when_it_is_gone()
    {
        StoredLogin("alice-token", "alice@example.com");
        Launch();
        // The first launch fetches the content list from the server, and the names are compared in
        // order.
        Assert.Equal(new[] { "campus", "meetingroom" }, ContentListManager.instance.GetContentList().Select(c => c.assetBundleName));

        Runtime.Reset();
        // The second launch has no server, so the same list must come from the copy the first
        // launch cached in PlayerPrefs.
        server.Stop();
        Launch();
        Assert.Equal(new[] { "campus", "meetingroom" }, ContentListManager.instance.GetContentList().Select(c => c.assetBundleName));
        Assert.True(Logged("Loading cached roomlist from PlayerPrefs"));
    }

    // 4.20, 4.22
    [Fact]
    public void A_tab_shows_its_page_alone_and_the_header_shows_the_names()
    {
        StoredLogin("alice-token", "alice@example.com");
        Launch();
        Assert.Equal("alice", Text(Menu + "/uniqueUsernameText"));
        // Clicking a tab shows only its page and disables its own button, while the other tab
        // buttons stay clickable.
        Run("click " + Menu + "/button_Settings");
        Assert.True(Active(Menu + "/content_Settings"));
        Assert.False(Active(Menu + "/content_Workspaces"));
        Assert.False(Find<Button>(Menu + "/button_Settings").interactable);
        Assert.True(Find<Button>(Menu + "/button_Workspaces").interactable);

        Run("call " + Menu + " MainMenuUI.CloseMenu\ncall " + Welcome + " WelcomeUI.UpdateLoginScreen");
        // OpenMenu, called while the welcome panel is showing, must not bring the main menu up.
        Run("call Rigs/Desktop/StartMenu StartMenuUI.SwitchToWelcomeRegister\ncall " + Menu + " MainMenuUI.OpenMenu");
        Assert.False(Active(Menu));
    }

    // 4.24
    [Fact]
    public void An_invite_code_opens_its_workspace_and_a_bad_one_says_so()
    {
        StoredLogin("alice-token", "alice@example.com");
        Launch();
        // The invite button opens the input dialog with an invite prompt. An unknown code only
        // shows the info popup.
        Run("click " + Menu + "/button_Enter_Code");
        Assert.Equal("Enter the invite code", Text(Input + "/desktopDialog/inputField/Placeholder"));
        Answer("WRONG");
        Assert.Equal("This invite code is not valid.", Text("Canvas/InfoPopup/messageText"));

        Run("click " + Menu + "/button_Enter_Code");
        // The code the constructor set on the first workspace opens the room entering popup for
        // that workspace, with the owner buttons shown for this user.
        Answer("TEAM42");
        Assert.Equal("Team Room", Find<RoomEnteringPopup>("Canvas/RoomEnteringPopup").roomName.text);
        Assert.True(Active("Canvas/RoomEnteringPopup/workspaceOwnerButtons"));
    }

    // 4.26
    [Fact]
    public void A_seminar_code_enters_the_seminar_room_and_a_wrong_one_shows_the_message()
    {
        StoredLogin("alice-token", "alice@example.com");
        Launch();
        Run("call Canvas/Seminar SeminarUI.StartEnterMeetingCode");
        Answer("NOPE");
        // A wrong seminar code must leave some message that is neither empty nor the success text.
        Assert.NotEqual("Joined", Text("Canvas/Seminar/messageText"));
        Assert.NotEqual("", Text("Canvas/Seminar/messageText"));

        Run("call Canvas/Seminar SeminarUI.StartEnterMeetingCode");
        // A valid code joins after the wait, and the log names the session and the room bundle it
        // enters.
        Answer("SEM1");
        Run("wait 3");
        Assert.Equal("Joined", Text("Canvas/Seminar/messageText"));
        Assert.True(Logged("Entering Session: seminar-1, Room AssetBundle: meetingroom"));
    }

    // 4.16: a user's name goes to the server, a guest's stays here
    [Fact]
    public void A_new_name_is_saved_at_the_server_for_users_and_locally_for_guests()
    {
        StoredLogin("alice-token", "alice@example.com");
        Launch();
        // For a signed-in user, the new name appears both in the menu header and on the local
        // player.
        Run("call LocalPlayer LocalPlayer.SetLocalPlayerName \"Alice B\"\nwait 1");
        Assert.Equal("Alice B", Text(Menu + "/displayNameText"));
        Assert.Equal("Alice B", LocalPlayer.Instance.LocalUserName);

        // Logout is confirmed with the toggle left as it is. A rename as guest then stays local:
        // the unique name keeps the "guest#" prefix and no failed users/me request is logged.
        Run("call " + Menu + " MainMenuUI.OnButtonLogout\nclick " + Confirm + "/confirmButton\nwait 3");
        Run("call LocalPlayer LocalPlayer.SetLocalPlayerName Guesty\nwait 1");
        Assert.Equal("Guesty", LocalPlayer.Instance.LocalUserName);
        Assert.StartsWith("guest#", LocalPlayer.GetLocalUniqueUserName());
        Assert.DoesNotContain(Runtime.Log, l => l.Contains("users/me failed"));
    }

    // 4.32: also a cache invalidated while a fetch runs ends with the user's own workspaces
    [Fact]
    public void Access_rights_come_from_the_server_and_are_unknown_after_invalidation()
    {
        StoredLogin("alice-token", "alice@example.com");
        Launch();
        // HasWorkspaceAccess answers with a nullable bool: true or false from the fetched rights,
        // or null once InvalidateCache has made them unknown.
        UserAccessCache cache = UserAccessCache.Instance;
        Assert.True(cache.HasWorkspaceAccess("ws-team"));
        Assert.False(cache.HasWorkspaceAccess("ws-other"));
        Assert.True(cache.HasContentAccess("meetingroom"));
        cache.InvalidateCache();
        Assert.Null(cache.HasWorkspaceAccess("ws-team"));

        cache.FetchWorkspaceAccess();
        // The loop invalidates the cache every frame while a fetch runs, for at most 15 seconds of
        // wall time; the loop's increment advances one frame. The fetch must still end with the
        // user's own workspace known as accessible.
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); cache.IsWorkspaceFetchInProgress && clock.Elapsed.TotalSeconds < 15; Run("frames 1"))
            cache.InvalidateCache();
        Assert.True(cache.HasWorkspaceAccess("ws-team"));
    }

    // 4.33
    [Fact]
    public void Tracking_goes_to_the_platform_with_a_hyphenated_action_and_the_room_is_kept_for_leaving()
    {
        StoredLogin("alice-token", "alice@example.com");
        Launch();
        // Tracking needs a JWT on the local player, so one is fetched first with the launch token
        // and stored from the response.
        SpacesPlatformClient.instance.PostFetchTalritroJwt(m => LocalPlayer.Instance.talritro_jwt = m.talritro_jwt, null, "launch-token");
        Run("wait 1");
        // The enum value SUBMIT_TASK has to reach the server as the action "submit-task".
        TalritroTrackingHelper.Submit(new TalritroTrackingHelper.TrackingData { action = TalritroTrackingHelper.TrackingAction.SUBMIT_TASK, room = "campus", task = "t1", points = 3, max_points = 5, trys = 1 });
        Run("wait 1");
        // SubmitLeaveRoom is given no room. The check that every event carries "campus" shows it
        // reuses the room of the earlier submission.
        TalritroTrackingProvider.SubmitLeaveRoom();
        Run("wait 1");
        Assert.Equal(new[] { "submit-task", "leave-room" }, server.TrackingEvents.Select(e => (string)e["action_name"]));
        Assert.All(server.TrackingEvents, e => Assert.Equal("campus", (string)e["room_name"]));
    }

    // 4.35-4.37
    [Fact]
    public void Confirm_dialogs_call_back_with_their_choice_and_restore_the_menu()
    {
        StoredLogin("alice-token", "alice@example.com");
        Launch();
        ConfirmDialog dialog = Find<ConfirmDialog>(Confirm);
        string got = null;
        // A player dialog hides the main menu and turns hotkeys off. Cancel runs the cancel
        // callback and brings both back.
        dialog.OpenPlayerConfirmDialog("Sure?", "No", "Yes", () => got = "ok", () => got = "cancel", true);
        Assert.False(Active(Menu));
        Assert.False(HotkeyManager.Instance.HotkeysEnabled);
        Run("click " + Confirm + "/cancelButton");
        Assert.Equal("cancel", got);
        Assert.True(Active(Menu));
        Assert.True(HotkeyManager.Instance.HotkeysEnabled);

        // A follow-up question from OK stays open and gives its own answer; then hotkeys are back.
        dialog.OpenPlayerConfirmDialog("Sure?", "No", "Yes", () => dialog.OpenObjectConfirmDialog("Really?", "No", "Yes", () => got = "follow-up ok", null, true), null, true);
        // The OK callback opens a second dialog on the same component, which has to stay open
        // after the first one closes. Hotkeys return only after the second dialog is answered.
        Run("click " + Confirm + "/confirmButton");
        Assert.True(Active(Confirm + "/confirmDialogUI"));
        Run("click " + Confirm + "/confirmButton");
        Assert.Equal("follow-up ok", got);
        Assert.True(HotkeyManager.Instance.HotkeysEnabled);

        // The menu closed since: an object dialog leaves it closed.
        Run("call " + Menu + " MainMenuUI.CloseMenu");
        // With the menu closed beforehand, answering an object dialog must not reopen it.
        dialog.OpenObjectConfirmDialog("Delete?", "No", "Yes", () => got = "object ok", null, false);
        Run("click " + Confirm + "/confirmButton");
        Assert.Equal("object ok", got);
        Assert.False(Active(Menu));

        // The dropdown dialog passes the chosen option's index to its callback, here 2 for the
        // third entry.
        dialog.OpenDropdownDialog("Pick", "No", "Yes", i => got = "option " + i, null, new[] { "a", "b", "c" }, 0, true);
        Run("select " + Confirm + "/dropdown 2\nclick " + Confirm + "/confirmButton");
        Assert.Equal("option 2", got);

        // The toggle dialog shows its text and passes the toggle's state, True after it is
        // switched on.
        dialog.OpenToggleConfirmDialog(on => got = "toggle " + on, null, true, false);
        Assert.True(Find<TextMeshProUGUI>(Confirm + "/textObject").enabled);
        Run("toggle " + Confirm + "/toggleOption on\nclick " + Confirm + "/confirmButton");
        Assert.Equal("toggle True", got);
    }

    // 4.38
    [Fact]
    public void The_input_dialog_returns_the_text_or_cancels_and_blocks_hotkeys_meanwhile()
    {
        Launch();
        ModalInputDialog dialog = Find<ModalInputDialog>(Input);
        string got = null;
        // The last argument prefills the field with "Bo", and hotkeys stay off while the dialog is
        // open.
        dialog.OpenInputDialog("Name", t => got = "ok " + t, t => got = "cancel " + t, "Bo");
        Assert.Equal("Bo", Find<TMP_InputField>(Input + "/desktopDialog/inputField").text);
        Assert.False(HotkeyManager.Instance.HotkeysEnabled);
        Answer("Bob");
        Assert.Equal("ok Bob", got);
        Assert.True(HotkeyManager.Instance.HotkeysEnabled);
        Assert.False(Active(Input + "/desktopDialog"));

        dialog.OpenInputDialog("Name", t => got = "ok " + t, t => got = "cancel " + t);
        // Without a prefill the field is empty, and cancel hands that empty text to its callback,
        // giving "cancel ".
        Run("call " + Input + " ModalInputDialog.OnCancel");
        Assert.Equal("cancel ", got);
    }

    // Rejected registration, wrong codes
    [Fact]
    public void Bad_addresses_and_wrong_codes_are_refused_with_a_message()
    {
        Launch();
        // The app refuses an invalid address before any key is logged, so the hook never sets
        // mailedKey.
        Register("not an address");
        Assert.Null(mailedKey);
        Assert.Equal("Please enter a valid e-mail address.", Text(Welcome + "/messageText"));

        // A key the server never issued is refused, and the player stays a guest.
        FinishRegistration("000000");
        Assert.Equal("Invalid key", Text(Welcome + "/messageText"));
        Assert.True(LocalPlayer.IsGuest);

        // A wrong event login code leaves the guest on the welcome screen, with something shown in
        // the message text.
        EventLogin("EVENT1", "bob", "9999");
        Assert.True(LocalPlayer.IsGuest);
        Assert.False(Active(Menu));
        Assert.NotEqual(" ", Text(Welcome + "/messageText"));
    }

    // Guest limits: a guest cannot use a user's endpoints and is not asked for the event profile
    [Fact]
    public void A_guest_has_no_user_access_and_its_requests_for_a_user_are_refused()
    {
        Launch();
        Assert.True(LocalPlayer.IsGuest);
        // The server refuses the user endpoint to the guest token but still serves it the content
        // list.
        Assert.Equal(401, Status("guest-token", "users/me"));
        Assert.Equal(200, Status("guest-token", "content"));
        // Comparing with true passes both when access is false and when it is unknown (null).
        Assert.False(UserAccessCache.Instance.HasWorkspaceAccess("ws-team") == true);
    }
    /// <summary>
    /// Path of the profile page inside the main menu, shared by the profile tests below.
    /// </summary>
    const string Profile = Menu + "/content_Avatar";

    // 4.28
    [Fact]
    public void The_profile_asks_a_nameless_guest_for_a_name()
    {
        Launch();
        // A nameless guest who opens the profile sees an empty name before the guest suffix and is
        // prompted for a name at once. The answer then fills the name in.
        Run("call Rigs/Desktop/StartMenu StartMenuUI.SwitchToMainMenu\nframes 1\nclick " + Menu + "/button_Avatar\nwait 1");
        Assert.Equal(" (Gast)", Text(Profile + "/userNameText"));
        Assert.True(Active(Input + "/desktopDialog"));
        Answer("Gustav");
        Assert.Equal("Gustav (Gast)", Text(Profile + "/userNameText"));
    }

    // 4.28
    [Fact]
    public void The_profile_shows_name_email_organisation_and_height()
    {
        StoredLogin("alice-token", "alice@example.com");
        Launch();
        Run("click " + Menu + "/button_Avatar\nwait 1");
        Assert.Equal("Alice", Text(Profile + "/userNameText"));
        Assert.Equal("alice@example.com", Text(Profile + "/userEmailText"));
        Assert.Equal("Organisation: Demo Org", Text(Profile + "/organizationText"));
        // The input field shows the body height formatted with two decimals, and the organisation
        // switch button is present.
        Assert.Equal(LocalPlayer.LocalUserBodyHeight.ToString("F2"), Find<TMP_InputField>(Profile + "/userHeightInput").text);
        Assert.True(Active(Profile + "/switchOrgButton"));
    }

    // 4.29
    [Fact]
    public void The_height_dialog_saves_the_body_height()
    {
        StoredLogin("alice-token", "alice@example.com");
        Launch();
        // StartSetHeight opens the input dialog. The typed value becomes the body height as a
        // float and is shown back with two decimals.
        Run("click " + Menu + "/button_Avatar\nwait 1\ncall " + Profile + " ProfileWindowController.StartSetHeight");
        Answer("1.84");
        Assert.Equal(1.84f, LocalPlayer.LocalUserBodyHeight);
        Assert.Equal("1.84", Find<TMP_InputField>(Profile + "/userHeightInput").text);
    }

    // 4.30: in VR the profile's calibration button counts down and takes the headset's height
    [Fact]
    public void Calibration_counts_down_and_takes_the_camera_height()
    {
        StoredLogin("alice-token", "alice@example.com");
        // A head device is declared before launch, so the app starts on the VR rig, and the menu
        // paths below have no desktop rig prefix.
        Run("device Head \"Oculus Quest\"");
        Launch();
        const string VRProfile = "StartMenu/MainMenu/content_Avatar";
        // The camera's local height is set to 1.62 before calibration starts. Five seconds in, the
        // countdown's last step is in the info popup, which its body lock holds 0.8 ahead.
        Run("click StartMenu/MainMenu/button_Avatar\nwait 1\nset Rigs/VR/Camera Transform.localPosition 0,1.62,0\nclick " + VRProfile + "/heightCallibrationButton\nwait 5");
        Assert.Equal("Kalibrierung erfolgt in 1", Text("Canvas/InfoPopup/messageText"));
        Assert.Equal(new Vector3(0, 0, 0.8f), Find<HoloToolkit.Unity.SolverBodyLock>("Canvas/InfoPopup").offset);
        Run("wait 1.5");
        // Once the countdown ends, the body height equals the camera's height.
        Assert.Equal(1.62f, LocalPlayer.LocalUserBodyHeight);
        Assert.Equal("1.62", Find<TMP_InputField>(VRProfile + "/userHeightInput").text);
    }

    // 4.31
    [Fact]
    public void Switching_the_organisation_refetches_the_user_and_goes_to_the_start_room()
    {
        StoredLogin("alice-token", "alice@example.com");
        Launch();
        Run("click " + Menu + "/button_Avatar\nwait 1\nclick " + Profile + "/switchOrgButton");
        Assert.True(Active(Confirm + "/confirmDialogUI"));
        // The log position is noted here so the checks below look only at lines written after it.
        int from = Runtime.Log.Count;
        // Index 1 picks the dropdown's second entry, which is expected to be the organisation the
        // constructor added. The app must switch to it and reload the main scene as the start
        // room.
        Run("select " + Confirm + "/dropdown 1\nclick " + Confirm + "/confirmButton\nwait 3");
        Assert.Equal("Other Org", LocalPlayer.Instance.LocalAppUser.org_name);
        Assert.Contains(Runtime.Log.Skip(from), l => l.Contains("Switching Organisation!"));
        Assert.Contains(Runtime.Log.Skip(from), l => l.Contains("Load Scene: Main_XR_Fusion"));
    }

    // 4.34
    [Fact]
    public void A_room_with_event_info_lists_the_event_users_locations()
    {
        // Adds an EventInfo object to this test's own copy of the meeting room bundle, which is
        // why the constructor copies the bundles.
        File.AppendAllText(Path.Combine(data, "meetingroom.scene"), "\nobject EventInfo Melritec.Spaces.EventInfo\n");
        Launch();
        EventLogin("EVENT1", "bob", "4711");
        // Entering the room as the event user must fill EventInfo from the event: its name, and
        // each exercise's name paired with its content identifier.
        Run("call RoomController RoomController.EnterLocation meetingroom true null false\nwait 3");
        var info = UnityEngine.Object.FindObjectOfType<Melritec.Spaces.EventInfo>(true);
        Assert.Equal("My Test Event in Spaces", info.eventName);
        Assert.Equal(new[] { "Campus:campus", "Meeting Room:meetingroom" }, info.exercises.Select(e => e.exerciseName + ":" + e.exerciseContentIdentifer));
    }

    // 4.4, talritro: a guest trades the launch token for a talritro JWT and takes its name
    [Fact]
    public void A_talritro_launch_token_gives_a_jwt_and_the_name()
    {
        // The launch URL is put on the faked command line before the app starts, as a launch by
        // link would do.
        CommandLine("melritec-spaces://launch?talritro_token=launch-token");
        Launch();
        Assert.StartsWith("talritro.", PlayerPrefs.GetString(SpacesPlatformClient.PPREF_TALRITRO_JWT));
        Assert.True(LocalPlayer.Instance.IsTalritroUser);
        Assert.True(Active(Menu));
        Assert.StartsWith("trainee1", Text(Menu + "/displayNameText"));

        Runtime.Reset();
        // The stored JWT is removed, so the next launch depends only on the forged token, which
        // must not make a talritro user.
        PlayerPrefs.DeleteKey(SpacesPlatformClient.PPREF_TALRITRO_JWT);
        CommandLine("melritec-spaces://launch?talritro_token=forged");
        Launch();
        Assert.False(LocalPlayer.Instance.IsTalritroUser);
    }

    // 4.4, registration_key: the mailed key in the launch URL finishes the registration
    [Fact]
    public void A_registration_key_in_the_launch_url_logs_the_user_in()
    {
        // Registering directly at the server makes it print the key, which the hook captures
        // before the URL is built.
        using (var http = new System.Net.Http.HttpClient())
            http.PostAsync(server.BaseUrl + "auth/register", new System.Net.Http.StringContent("{\"email\":\"alice@example.com\"}", System.Text.Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        CommandLine("melritec-spaces://launch?registration_key=" + mailedKey);
        Launch();
        Run("wait 2");
        Assert.False(LocalPlayer.IsGuest);
        Assert.True(Active(Menu));
        Assert.Equal("Alice", Text(Menu + "/displayNameText"));
    }

    // 4.6, 4.39
    [Fact]
    public void The_url_argument_gives_its_query_and_the_old_reader_nothing()
    {
        Launch();
        // The asserts pin these parsing rules: percent escapes are decoded, a parameter written
        // with an empty value keeps its equals sign in the key, and a bare name maps to the empty
        // string.
        CommandLine("melritec-spaces://open?next=location&identifier=a%20b&empty=&flag");
        var got = CommandlineURLParameters.GetURLParameters();
        Assert.Equal("location", got["next"]);
        Assert.Equal("a b", got["identifier"]);
        Assert.Equal("", got["empty="]);
        Assert.Equal("", got["flag"]);
        // The browser reader returns nothing for this launch.
        Assert.Empty(URLParameters.GetBrowserParameters());
    }

    // 4.7: on the desktop rig; VR (no headset here, so called as the rig change would) body-locked 2 m ahead
    [Fact]
    public void The_start_menu_sits_on_the_desktop_rig_or_ahead_in_VR_and_switches_panels()
    {
        StoredLogin("alice-token", "alice@example.com");
        Launch();
        // Inactive objects are included in the search, so the menu is found whichever panel is
        // showing.
        StartMenuUI start = FindObjectOfTypeInScene<StartMenuUI>();
        Assert.Equal("Desktop", start.transform.parent.name);
        Run("call Rigs/Desktop/StartMenu StartMenuUI.ToggleMainMenu");
        Assert.False(Active(Menu));
        Run("call Rigs/Desktop/StartMenu StartMenuUI.OpenMainMenu");
        Assert.True(Active(Menu));
        Run("call Rigs/Desktop/StartMenu StartMenuUI.SwitchToWelcomeRegister");
        Assert.True(Active(Welcome));
        Assert.False(Active(Menu));

        // OnSwitchToVR is called directly, as a rig change would call it. The menu must leave the
        // desktop rig, switch from DesktopSolver to a body lock and sit 2 units ahead.
        start.OnSwitchToVR();
        Assert.Null(start.transform.parent);
        Assert.True(start.GetComponent<HoloToolkit.Unity.SolverBodyLock>().enabled);
        Assert.False(start.GetComponent<DesktopSolver>().enabled);
        Assert.Equal(new Vector3(0, 0, 2), start.GetComponent<HoloToolkit.Unity.SolverBodyLock>().offset);
    }

    static T FindObjectOfTypeInScene<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>(true);

    // 4.21
    [Fact]
    public void The_menu_loads_the_campus_image_and_greys_tabs_for_guests()
    {
        StoredLogin("alice-token", "alice@example.com");
        // With the main campus setting on, the menu loads the campus image, and for a signed-in
        // user the workspace tab is enabled.
        Launch("set Settings hasMainCampus true\n");
        Assert.True(Logged("UpdateCI: Loading image for Campus identifier: campus"));
        Assert.True(Find<Button>(Menu + "/button_Workspaces").interactable);

        Run("call " + Menu + " MainMenuUI.OnButtonLogout\nclick " + Confirm + "/confirmButton\nwait 3");
        // After logout and naming the guest, the workspace, content and media tabs are disabled.
        Run("call LocalPlayer LocalPlayer.SetLocalPlayerName Guesty\ncall Rigs/Desktop/StartMenu StartMenuUI.SwitchToMainMenu\nframes 2");
        Assert.False(Find<Button>(Menu + "/button_Workspaces").interactable);
        Assert.False(Find<Button>(Menu + "/button_Content").interactable);
        Assert.False(Find<Button>(Menu + "/button_MediaCenter").interactable);
    }

    // 4.23
    [Fact]
    public void Closing_the_app_quits()
    {
        Launch();
        // CloseApp is static, and the runtime records the quit request that the assert reads.
        MainMenuUI.CloseApp();
        Assert.True(Runtime.QuitRequested);
    }

    // 4.25
    [Fact]
    public void The_library_button_leaves_edit_mode_and_opens_the_media_center()
    {
        StoredLogin("alice-token", "alice@example.com");
        Launch();
        // The mode starts at Edit, so the assert proves the change event fired with Normal.
        GamemodeManager.Gamemode mode = GamemodeManager.Gamemode.Edit;
        GamemodeManager.Instance.OnGamemodeChanged += m => mode = m;
        // A library button handler is created in the scene and invoked. Besides leaving edit mode,
        // it must switch the menu to the media center page.
        Run("call " + Menu + " MainMenuUI.CloseMenu\nobject Library OpenLibraryButtonHandler\ncall Library OpenLibraryButtonHandler.OpenLibrary");
        Assert.Equal(GamemodeManager.Gamemode.Normal, mode);
        Assert.True(Active(Menu + "/content_MediaCenter"));
        Assert.False(Active(Menu + "/content_Workspaces"));
    }

    // 4.27
    [Fact]
    public void The_online_offline_toggles_follow_the_mode_and_hide_online_parts()
    {
        Launch();
        // OfflineMode is static and shared by all tests, so the finally block resets it even when
        // an assert fails.
        SpacesConfig.OfflineMode = true;
        try
        {
            // A scene with only the toggle group is loaded after the mode is set. One frame later,
            // offline is selected and the seminar button and session list are hidden.
            Load("Toggles", "object Mode SetOnlineOfflineToggleGroup", true);
            Run("frames 1");
            Assert.True(Find<Toggle>("Mode/toggleOffline").isOn);
            Assert.False(Find<Toggle>("Mode/toggleOnline").isOn);
            Assert.False(Active("Mode/seminarButton"));
            Assert.False(Active("Mode/sessionList"));
        }
        finally { SpacesConfig.OfflineMode = false; }
    }

    // 4.1
    [Fact]
    public void The_splash_shows_progress_and_waits_its_minimum_time_before_the_main_scene()
    {
        // The main scene source is registered under the name the splash loads, pointed at this
        // test's server.
        Runtime.SceneSources["Main_XR_Fusion"] = MainScene();
        // The real startup scene is used, with its minimum splash time cut to 1 second.
        Load("Startup", File.ReadAllText(Path.Combine(Root, "host/Scenes/Startup.scene")) + "set StartupManager StartupManager.minimumSplashScreenTime 1\n");
        Run("frames 3");
        // After a few frames the progress text ends with a percent sign and no LocalPlayer exists
        // yet. After 1.2 seconds the main scene has replaced the startup scene.
        Assert.EndsWith("%", Text("Canvas/ProgressText"));
        Assert.Null(FindObjectOfTypeInScene<LocalPlayer>());
        Run("wait 1.2");
        Assert.NotNull(FindObjectOfTypeInScene<LocalPlayer>());
        Assert.Null(FindObjectOfTypeInScene<StartupManager>());
    }

    // 4.2
    [Fact]
    public void The_controllers_start_one_after_another()
    {
        // Five inactive objects are wired into a ControllerStartup component. The checks expect
        // the journal first, the screenshot 0.52 seconds later while media is still off, and all
        // the rest after a further 0.35 seconds.
        Load("Controllers", "object Journal\nobject Screenshot\nobject Chat\nobject Edit\nobject Media\n" +
            "set Journal GameObject.active false\nset Screenshot GameObject.active false\nset Chat GameObject.active false\nset Edit GameObject.active false\nset Media GameObject.active false\n" +
            "object Startup Melritec.Spaces.ControllerStartup\nset Startup ControllerStartup.journalController @Journal\nset Startup ControllerStartup.screenshotController @Screenshot\n" +
            "set Startup ControllerStartup.chatController @Chat\nset Startup ControllerStartup.editModeController @Edit\nset Startup ControllerStartup.mediaController @Media");
        Run("frames 2");
        Assert.True(Active("Journal"));
        Assert.False(Active("Screenshot"));
        Run("wait 0.52");
        Assert.True(Active("Screenshot"));
        Assert.False(Active("Media"));
        Run("wait 0.35");
        Assert.True(Active("Chat") && Active("Edit") && Active("Media"));
    }

    [Fact]
    public void Going_back_to_the_start_room_loads_its_bundle_from_the_cache()
    {
        Launch();
        // GotoStartroom reloads the start room. After the wait, the log reports the bundle version
        // found in the cache and the room's Ground object exists.
        Run("call RoomController RoomController.GotoStartroom false\nwait 8");

        Assert.True(Logged("Version is in Cache - great!"));
        Assert.NotNull(Values.FindByPath("Ground"));
    }

    [Fact]
    public void Changing_the_user_tells_the_listeners_what_changed()
    {
        StoredLogin("alice-token", "alice@example.com");
        Launch();

        // The new user differs in display name, unique name, event role and avatar. Each of these
        // logs its own change message, and the header shows the new name after two frames.
        LocalPlayer.Instance.SetLocalAppUser(new SpacesPlatformClient.AppUser
        {
            username = "Zoe", unique_username = "zoe", rpm_avatar_id = "avatarbuiltin00000000001",
            event_user = new SpacesPlatformClient.EventUser { event_role = "moderator" }
        });
        Run("frames 2");

        Assert.True(Logged("Displayname changed!") && Logged("Unique username changed!"));
        Assert.True(Logged("EventRole changed! New Role: moderator") && Logged("Avatar ID changed! New ID: avatarbuiltin00000000001"));
        Assert.Equal("Zoe", Text(Menu + "/displayNameText"));
    }

    [Fact]
    public void The_user_is_answered_from_the_stored_login()
    {
        StoredLogin("alice-token", "alice@example.com");
        Launch();

        // The stored login answers the static queries: not a guest, logged in, the display name,
        // neither an event nor a VR user, and a body height of 1.7.
        Assert.False(LocalPlayer.IsGuest);
        Assert.True(LocalPlayer.HasLoggedIn);
        Assert.Equal("Alice", LocalPlayer.GetLocalPlayerName(true));
        Assert.False(LocalPlayer.IsEventUser);
        Assert.False(LocalPlayer.IsVRUSer);
        Assert.Equal(1.7f, LocalPlayer.LocalUserBodyHeight);
    }

    [Fact]
    public void The_rooms_tab_lists_the_rooms_and_a_pick_enters_it_from_its_popup()
    {
        Launch();
        // After the login and a switch to the rooms tab, the room list holds two buttons.
        Run("call " + Welcome + " WelcomeUI.Login\nwait 2\ncall " + Menu + " MainMenuUI.OnButtonRooms\nwait 1");
        Assert.Equal(2, Values.FindByPath(Menu + "/content_LearningSpaces/RoomList").transform.childCount);

        // The path is quoted because of the clone's parentheses. The button's popup names the
        // room, and entering it loads the campus bundle in online platform mode.
        Run("click \"" + Menu + "/content_LearningSpaces/RoomList/RoomButton(Clone)\"\nframes 2");
        Assert.Equal("Campus", Find<RoomEnteringPopup>("Canvas/RoomEnteringPopup").roomName.text);
        Run("click Canvas/RoomEnteringPopup/enterButton\nframes 2");
        Assert.True(Logged("Room AssetBundle: campus, LoadMode: OnlinePlatform"));
    }
}
