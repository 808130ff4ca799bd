/*
 * Drives the app's main scene through text scripts (Load, Run, EnterRoom, each inherited from
 * EngineTest) and asserts on scene objects, static state and the captured Runtime.Log, covering
 * rooms, sessions, rigs, movement, hotkeys and portals. The first tests enter the built-in Lab
 * room directly. The later ones call StartApp, which starts a local platform server against a
 * per-instance temporary data directory and loads the main scene as a guest or as a signed-in
 * user. Dispose stops that server, resets the runtime and deletes the directory. Script steps such
 * as "wait" and "frames" let delayed work run before the assertions that follow them.
 */
using System.IO;
using System.Linq;
using Fusion;
using Spaces;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// Rooms, rigs and movement (area 5) through the app's main scene and a built-in room.
/// </summary>
public class RoomTests : EngineTest, System.IDisposable
{
    /// <summary>
    /// The Lab room's scene script is the shared Floor script, so tests that need room content
    /// append further "object"/"set" lines to it.
    /// </summary>
    const string Lab = Floor;

    [Fact]
    public void ARoomPlayedAloneRunsInASingleSession()
    {
        // Entering with multiUser false should take the single-session path, which the app reports
        // only through the two log lines checked below.
        EnterRoom(Lab, multiUser: false);

        Assert.False(RoomController.InStartroom);
        Assert.Equal("Lab", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.Contains(Runtime.Log, l => l.StartsWith("[Log] [Network] Single session"));
        Assert.Contains(Runtime.Log, l => l == "[Log] Fusion Connected in Single User Mode!");
    }

    [Fact]
    public void ARoomThatCannotBeLoadedSaysSoAndGoesBackToTheStartRoom()
    {
        EnterRoom(Lab);
        // Returning to the start room first leaves no runner from Lab behind, so the null-runner
        // check below concerns only the failed entry.
        Run("call RoomController RoomController.GotoStartroom false\nwait 8");
        // The arguments are the identifier, scene name, load mode, multi-user flag and two nulls.
        // No scene source exists for "Nowhere", so loading fails and the failure message shows
        // during the following 4-step wait.
        Run("call RoomController RoomController.EnterRoom \"nowhere\" \"Nowhere\" BuiltIn true null null\nwait 4");

        // The red message is read before the next wait, while the loading screen still shows it.
        // The return to the start room is checked only after 8 more.
        Assert.Equal("<color=red>Loading room failed!</color>", Find<TMP_Text>("Canvas/LoadingRoom/Message").text);
        Assert.Null(Object.FindObjectOfType<NetworkRunner>());
        Run("wait 8");
        Assert.True(RoomController.InStartroom);
    }

    [Fact]
    public void ARoomAloneTellsTheSdkItHasLoadedAndCanBeReloaded()
    {
        int loaded = 0;
        // OnRoomFullyLoaded is a static callback, so it is cleared at the end. Otherwise the
        // counter lambda would outlive this test.
        Melritec.Spaces.SDK.SpacesHelper.OnRoomFullyLoaded = () => loaded++;
        EnterRoom(Lab, multiUser: false);
        Assert.Equal(1, loaded);

        // The reload goes through the SDK's static callback rather than a script step. It must
        // fire OnRoomFullyLoaded a second time for the count to reach 2.
        Melritec.Spaces.SDK.SpacesHelper.OnReloadRoomCallback();
        Run("wait 8");
        Assert.Contains(Runtime.Log, l => l == "[Log] Reload Room?!");
        Assert.Equal(2, loaded);
        Melritec.Spaces.SDK.SpacesHelper.OnRoomFullyLoaded = null;
    }

    [Fact]
    public void LeavingTheRoomDisconnectsAndReturnsToTheStartRoom()
    {
        EnterRoom(Lab);

        // The false argument is passed as the script gives it. The assertions only need the runner
        // gone, the chat client closed and the start room current.
        Run("call RoomController RoomController.GotoStartroom false\nwait 8");

        Assert.True(RoomController.InStartroom);
        Assert.Null(Object.FindObjectOfType<NetworkRunner>());
        Assert.Contains(Runtime.Log, l => l == "[Log] Closing Chat client...");
    }

    [Fact]
    public void TheDesktopRigWalksFliesOutsideTheStartRoomAndIsRespawnedAfterAFall()
    {
        EnterRoom(Lab);
        Assert.Equal(SpacesPlayerRigType.Desktop, SpacesPlayerRig.Instance.RigType);

        // Holding W for one wait has to carry the desktop rig more than 1.5 units along z from
        // where EnterRoom placed it.
        Run("hold W\nwait 1\nrelease W");
        Assert.True(Values.FindByPath("Rigs/Desktop").transform.position.z > 1.5f);

        // F switches the desktop movement mode to Flight, which the start-room test below shows is
        // refused there.
        Run("key F\nframes 2");
        Assert.Equal(DesktopMovementModeController.MovementMode.Flight, Find<DesktopMovementModeController>("Rigs/Desktop").CurrentMode);

        // Dropping the rig to y -150 simulates a fall, and within three frames the respawn must
        // put it back above -1.
        Run("move Rigs/Desktop 0,-150,0\nframes 3");
        Assert.True(Values.FindByPath("Rigs/Desktop").transform.position.y > -1f);
    }

    // 5.20 while the rig manager has no current rig (none yet, or a change between its steps)
    [Fact]
    public void ARespawnWithoutACurrentRigMovesTheLocalPlayer()
    {
        // Builds a minimal scene named Respawn whose rig manager does not activate a rig on start,
        // so no current rig exists. The spawner's localPlayer points at the bare Player object,
        // and the start location sits at 2,0,3.
        Load("Respawn", @"object RigManager SpacesRigManager
set RigManager SpacesRigManager._activateRigOnStart false
object Player
object Start PlayerSpawnLocation
set Start Transform.localPosition 2,0,3
object PlayerSpawner PlayerSpawner
set PlayerSpawner PlayerSpawner.localPlayer @Player");
        // With no current rig, the spawner has to move the localPlayer object itself, so Player
        // ends exactly on the spawn location.
        Run("call PlayerSpawner PlayerSpawner.SetPlayerToStartPosition");

        Assert.Equal(new Vector3(2, 0, 3), Values.FindByPath("Player").transform.position);
    }

    [Fact]
    public void FlightCannotBeSwitchedOnInTheStartRoom()
    {
        EnterRoom(Lab);
        // After returning to the start room, F is pressed and two frames pass; the mode must stay
        // Walk.
        Run("call RoomController RoomController.GotoStartroom false\nwait 8\nkey F\nframes 2");

        Assert.Equal(DesktopMovementModeController.MovementMode.Walk, Find<DesktopMovementModeController>("Rigs/Desktop").CurrentMode);
    }

    [Fact]
    public void TheHeightControllerRaisesAndLowersThePlayer()
    {
        EnterRoom(Lab);
        // The CharacterController height is what the height hotkeys change. The starting value is
        // kept so each step can be compared with it.
        var body = Find<CharacterController>("Rigs/Desktop");
        float height = body.height;

        // Three frames of E raise the height by 0.03, i.e. 0.01 per frame. Three frames of Q take
        // it back, compared to 4 decimals.
        Run("hold E\nframes 3\nrelease E");
        Assert.Equal(height + 0.03f, body.height, 4);
        Run("hold Q\nframes 3\nrelease Q");
        Assert.Equal(height, body.height, 4);
        // After DisableUpHotkey, holding E for three frames must leave the height unchanged.
        Run("call HotkeyManager HotkeyManager.DisableUpHotkey\nhold E\nframes 3\nrelease E");
        Assert.Equal(height, body.height, 4);
    }

    [Fact]
    public void TheRoomsTeleportMapMovesThePlayerToTheButtonsTarget()
    {
        // Two placeholder buttons point at Stage (5,0,5). The inactive "Later" one checks that
        // placeholders are replaced even when inactive.
        EnterRoom(Lab + @"
object Stage
set Stage Transform.localPosition 5,0,5
object Map SpacesTeleportMap
object Map/ToStage SpacesTeleportMapButton
set Map/ToStage SpacesTeleportMapButton.target @Stage
set Map/ToStage SpacesTeleportMapButton.buttonText ""Stage""
object Map/Later SpacesTeleportMapButton
set Map/Later SpacesTeleportMapButton.target @Stage
set Map/Later SpacesTeleportMapButton.buttonText ""Later""
set Map/Later GameObject.active false
");
        // an inactive placeholder is replaced too, by an inactive button
        Assert.False(Values.FindByPath("Spawners/Markers/teleportMapRoot/Map/Later").activeSelf);
        // The replacement keeps the placeholder's inactive state but carries a UI Button. The map
        // itself ends up under Spawners/Markers/teleportMapRoot.
        Assert.NotNull(Find<UnityEngine.UI.Button>("Spawners/Markers/teleportMapRoot/Map/Later"));
        // The replaced button is found by its buttonText "Stage", not by the placeholder name
        // "ToStage". Clicking it moves the rig to the target.
        Run("click Spawners/Markers/teleportMapRoot/Map/Stage\nframes 3");

        // Only x and z are compared, to 2 decimals, so the rig's standing height above the target
        // does not matter.
        Vector3 at = Values.FindByPath("Rigs/Desktop").transform.position;
        Assert.Equal(5f, at.x, 2);
        Assert.Equal(5f, at.z, 2);
    }

    [Fact]
    public void EscapeOpensAndClosesThePlayerMenuInARoom()
    {
        EnterRoom(Lab);

        // Each Escape toggles the player menu, and two frames let the menu's state update.
        Run("key Escape\nframes 2");
        Assert.True(Find<PlayerMenu>("Canvas/PlayerMenu").MenuIsOpen);
        Run("key Escape\nframes 2");
        Assert.False(Find<PlayerMenu>("Canvas/PlayerMenu").MenuIsOpen);
    }

    [Fact]
    public void RigsSwitchThroughTheirActivatorsAndKeepThePlayersPlace()
    {
        EnterRoom(Lab);
        var manager = Object.FindObjectOfType<SpacesRigManager>();
        int changes = 0;
        // Counts rigChanged events so each ActivateRig call below can be shown to raise exactly
        // one, giving 2 after two switches.
        manager.rigChanged += (sender, e) => changes++;
        // The desktop rig is placed at x 2 so the switch can show the new rig takes over the
        // player's position.
        Run("move Rigs/Desktop 2,0.05,3");

        // Activating the mobile rig deactivates the desktop rig, moves the mobile rig to x 2 and
        // turns off mouse simulation from touches.
        Run("call RigManager SpacesRigManager.ActivateRig @Rigs/Mobile:SpacesMobilePlayerRig\nwait 2");
        Assert.Equal(SpacesPlayerRigType.Mobile, SpacesPlayerRig.Instance.RigType);
        Assert.False(Values.FindByPath("Rigs/Desktop").activeSelf);
        Assert.Equal(2f, Values.FindByPath("Rigs/Mobile").transform.position.x, 2);
        Assert.False(Input.simulateMouseWithTouches);

        // Switching back to desktop turns mouse simulation from touches on again.
        Run("call RigManager SpacesRigManager.ActivateRig @Rigs/Desktop:SpacesDesktopPlayerRig\nwait 2");
        Assert.Equal(SpacesPlayerRigType.Desktop, SpacesPlayerRig.Instance.RigType);
        Assert.True(Input.simulateMouseWithTouches);
        Assert.Equal(2, changes);
    }

    [Fact]
    public void RoomContentReadsInputAndPausesHotkeysThroughItsReceiver()
    {
        // A bare SpacesInputReceiver is added as room content. It exposes the current rig and
        // input and can pause or resume hotkeys.
        EnterRoom(Lab + "object Kiosk SpacesInputReceiver\n");
        var receiver = Find<Melritec.Spaces.SDK.SpacesInputReceiver>("Kiosk");

        Assert.Same(Values.FindByPath("Rigs/Desktop"), receiver.Desktop_Rig());
        Run("hold W\nframes 2");
        // Input_Y reads 1 while W is held, after two frames. W is released before the hotkey
        // checks.
        Assert.Equal(1f, receiver.Input_Y());
        Run("release W");

        // With hotkeys paused through the receiver, Escape must not open the menu. Re-enabling
        // them lets the next Escape open it.
        receiver.DisableHotkeysDelegate();
        Run("key Escape\nframes 2");
        Assert.False(Find<PlayerMenu>("Canvas/PlayerMenu").MenuIsOpen);
        receiver.EnableHotkeysDelegate();
        Run("key Escape\nframes 2");
        Assert.True(Find<PlayerMenu>("Canvas/PlayerMenu").MenuIsOpen);
    }

    // 5.13: room content asks the app to enter another room, once, also after the main scene reloaded (entering the room)
    [Fact]
    public void RoomContentAsksTheAppToEnterAnotherRoom()
    {
        // App statics are reset before entering. The log length is then recorded so only lines
        // written after LoadContent are searched.
        FreshAppStatics();
        EnterRoom(Lab);
        int from = Runtime.Log.Count;

        // Asks for the "meetingroom" content with true. Assert.Single then requires exactly one
        // EnterRoom log line in OnlinePlatform load mode, so a duplicate request would fail the
        // test.
        Melritec.Spaces.SDK.SpacesRoomHelper.LoadContent("meetingroom", true);
        Run("frames 2");

        Assert.Single(Runtime.Log.Skip(from), l => l.StartsWith("[Log] EnterRoom, NetworkRoom: ") && l.EndsWith("Room AssetBundle: meetingroom, LoadMode: OnlinePlatform"));
    }

    [Fact]
    public void TheOnScreenHelpFitsTheRoomAndHToggles()
    {
        EnterRoom(Lab);
        // In a room the help shows the multi-user section and hides the start-room one. H then
        // hides and shows the multi-user section again.
        Assert.True(Values.FindByPath("Canvas/OnScreenHelp/multiUserInfo").activeSelf);
        Assert.False(Values.FindByPath("Canvas/OnScreenHelp/startRoomInfo").activeSelf);

        Run("key H\nframes 2");
        Assert.False(Values.FindByPath("Canvas/OnScreenHelp/multiUserInfo").activeSelf);
        Run("key H\nframes 2");
        Assert.True(Values.FindByPath("Canvas/OnScreenHelp/multiUserInfo").activeSelf);

        // 5.41: an event user's help shows the journal button, which opens the journal
        LocalPlayer.Instance.SetLocalAppUser(new Melritec.Spaces.Platform.SpacesPlatformClient.AppUser { username = "bob", event_user = new Melritec.Spaces.Platform.SpacesPlatformClient.EventUser { event_role = "participant" } });
        // H twice hides and reshows the help so it is shown again after the user change.
        Run("key H\nframes 2\nkey H\nframes 2");
        GameObject journalButton = Find<OnScreenHelp>("Canvas/OnScreenHelp").singleUserJournalButton;
        Assert.True(journalButton.activeInHierarchy);
        // The click is invoked directly on the button's onClick, so only the journal panel's
        // activation is tested.
        journalButton.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(Values.FindByPath("Canvas/Journal/Panel").activeSelf);
    }
    // ---- Area 5 rest: rooms of the platform stand-in ----

    readonly string data = Path.Combine(Path.GetTempPath(), "rooms-" + System.Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Set only by StartApp. It stays null for tests that never start the platform, hence the
    /// null-conditional Stop in Dispose.
    /// </summary>
    Platform.StandIn.PlatformServer server;

    /// <summary>
    /// xUnit creates a new instance per test and disposes it afterwards, so each test gets its own
    /// data directory and server. Dispose stops the server, resets the runtime and deletes the
    /// directory recursively.
    /// </summary>
    public void Dispose()
    {
        server?.Stop();
        Runtime.Reset();
        if (Directory.Exists(data)) Directory.Delete(data, true);
    }

    /// <summary>The main scene against the platform stand-in, as a guest, as alice (stored login) or as bob (event login).</summary>
    void StartApp(string user = null, System.Action<Newtonsoft.Json.Linq.JObject> editSeed = null)
    {
        // StartPlatform seeds the data directory, optionally through editSeed, and returns the
        // main scene's script along with the running server.
        string scene = StartPlatform(data, editSeed, out server);
        // For the stored-login user, an auth token and email are written to PlayerPrefs before the
        // scene loads, so the app starts already signed in.
        if (user == "alice")
        {
            PlayerPrefs.SetString(Melritec.Spaces.Platform.SpacesPlatformClient.PPREF_AUTH_TOKEN, "alice-token");
            PlayerPrefs.SetString(Melritec.Spaces.Platform.SpacesPlatformClient.PPREF_USER_EMAIL, "alice@example.com");
        }
        Load("Main_XR_Fusion", scene);
        Run("wait 3");
        // The event user signs in through the welcome menu instead. Event code, username and login
        // code are each typed into the modal input dialog and confirmed with OnOK, one wait apart.
        if (user == "bob")
            foreach (var (step, answer) in new[] { ("StartEditEventCode", "EVENT1"), ("StartEditUsername", "bob"), ("StartEditLoginCode", "4711") })
                Run("call Rigs/Desktop/StartMenu/StartWelcomeRegister WelcomeUI." + step + "\ntype Canvas/ModalInputDialog/desktopDialog/inputField \"" + answer + "\"\ncall Canvas/ModalInputDialog ModalInputDialog.OnOK\nwait 1");
        // The event sign-in gets 3 more waits before the caller continues.
        if (user == "bob") Run("wait 3");
    }

    /// <summary>
    /// The current network session name, read from the connection manager. When no manager exists
    /// in the scene, FindObjectOfType returns null and this throws.
    /// </summary>
    static string Session => Object.FindObjectOfType<Fusion.XR.Shared.FusionConnectionManager>().roomName;

    /// <summary>
    /// Matching on the suffix after "] " accepts any log level prefix, so "First user!" matches
    /// "[Log] First user!".
    /// </summary>
    static bool Logged(string line) => Runtime.Log.Any(l => l.EndsWith("] " + line));

    // 5.2: a location is entered through a reload of the main scene, in the session name[-suffix]
    [Fact]
    public void ALocationIsEnteredInItsSession()
    {
        StartApp();
        // "meetingroom" with suffix "s1" runs in session "meetingroom-s1", i.e. identifier, dash,
        // suffix, and loads the MeetingRoom scene.
        Run("call RoomController RoomController.EnterLocation \"meetingroom\" true \"s1\" false\nwait 8");

        Assert.False(RoomController.InStartroom);
        Assert.Equal("MeetingRoom", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.Equal("meetingroom-s1", Session);
        Assert.True(Object.FindObjectOfType<NetworkRunner>().IsConnectedToServer);
    }

    // 5.3: a workspace's room comes from the platform; its session is "ws-<id>" and the first client spawns the syncer
    [Fact]
    public void AWorkspaceIsEnteredInItsOwnSessionAndTheFirstClientRestoresIt()
    {
        StartApp("alice");
        // The stored-login user enters workspace "ws-team". Its session is "ws-" plus the
        // identifier, giving "ws-ws-team", and the first client spawns a WorkspaceSyncer and loads
        // the snapshot.
        Run("call RoomController RoomController.EnterWorkspace \"ws-team\" null true\nwait 10");

        Assert.Equal("MeetingRoom", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.Equal("ws-ws-team", Session);
        Assert.NotNull(Object.FindObjectOfType<Melritec.Spaces.WorkspaceSyncer>());
        Assert.Equal("ws-team", WorkspaceController.Instance.workspaceIdentifier);
        Assert.True(Logged("WorkspacesController: Load Snapshot Online"));
    }

    // 5.4: a user enters the organisation's campus; without one (setting off) the shared default campus, at the spawn location asked for
    [Fact]
    public void TheCampusIsTheOrganisationsElseTheDefaultOne()
    {
        StartApp("alice");
        // With no spawn location, the stored-login user's organisation campus runs in session
        // "campus-org-demo".
        Run("call RoomController RoomController.EnterCampus null\nwait 10");
        Assert.Equal("Campus", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.Equal("campus-org-demo", Session);

        // With useOrgCampus off, the default campus session is used. Asking for spawn "Stage"
        // places the rig at z 8, compared to one decimal.
        Run("set Settings useOrgCampus false\ncall RoomController RoomController.EnterCampus \"Stage\"\nwait 10");
        Assert.Equal("campus-default", Session);
        Assert.Equal(8f, Values.FindByPath("Rigs/Desktop").transform.position.z, 1);
    }

    // 5.4, 5.2 rules for event users: the event's room token groups them; the event campus is a workspace
    [Fact]
    public void EventUsersAreGroupedByTheirRoomTokenAndEnterTheEventCampusWorkspace()
    {
        // The seed edit gives the first event a campus workspace, so entering the campus is logged
        // as an event-campus workspace and runs in "ws-ws-team".
        StartApp("bob", seed => seed["events"][0]["campus_workspace_identifier"] = "ws-team");
        // With a null suffix, the event's room token supplies the suffix, making the session
        // "meetingroom-event1-room".
        Run("call RoomController RoomController.EnterLocation \"meetingroom\" true null true\nwait 8");
        Assert.Equal("meetingroom-event1-room", Session);

        Run("call RoomController RoomController.EnterCampus null\nwait 10");
        Assert.True(Logged("Load Event Campus as Workspace"));
        Assert.Equal("ws-ws-team", Session);
    }
    // 5.7: the first user of a shared room spawns the syncvar syncer
    [Fact]
    public void TheFirstUserOfASharedRoomSetsItUp()
    {
        EnterRoom(Lab);

        // Lab's session is its lowercase identifier with no suffix. As the first user, this client
        // spawns exactly one syncvar syncer.
        Assert.Equal("lab", Session);
        Assert.True(Object.FindObjectOfType<NetworkRunner>().IsConnectedToServer);
        Assert.Single(Object.FindObjectsOfType<Spaces.FusionSyncvarSyncer>());
        Assert.True(Logged("First user!"));
    }

    // 5.7 rule: no connection within 30 s says "Connection failed!" and goes back to the start room
    [Fact]
    public void ASharedRoomThatCannotConnectGivesUpAfterThirtySeconds()
    {
        // The network is marked down before entering, so the connection attempt can only time out.
        EnterRoom(Lab, beforeEntering: () => Fusion.StandIn.Network.ServerDown = true);
        // Right after entering, the timeout is not logged yet. After 26 more waits it is, the
        // popup reads "Connection failed!", and 8 more bring back the start room.
        Assert.False(Logged("Timeout while trying to connect."));
        Run("wait 26");
        Assert.True(Logged("Timeout while trying to connect."));
        Assert.Equal("Connection failed!", Find<TMP_Text>("Canvas/InfoPopup/messageText").text);
        Run("wait 8");
        Assert.True(RoomController.InStartroom);
    }

    // 5.10: the watchdog notices the lost connection and goes back to the start room
    [Fact]
    public void ALostConnectionIsNoticedAndTheStartRoomLoaded()
    {
        EnterRoom(Lab);
        // The script's remote command takes the server down under a connected room, and 4 waits
        // are enough for the watchdog's popup.
        Run("remote server down\nwait 4");
        Assert.Equal("Connection lost!", Find<TMP_Text>("Canvas/InfoPopup/messageText").text);
        Run("wait 8");
        Assert.True(RoomController.InStartroom);
    }

    // 5.11: the room info travels as "ROOM_INVITE|json", matches the room it came from, and joins it
    [Fact]
    public void RoomInfoForInvitesMatchesTheRoomAndJoinsIt()
    {
        EnterRoom(Lab);
        // The invite string is "ROOM_INVITE|" followed by JSON. Parsing it back must describe the
        // current room, while a workspace description must not.
        string invite = RoomController.instance.GetCurrentRoomInfo().ToInviteString();
        Assert.StartsWith("ROOM_INVITE|{", invite);
        var info = RoomController.RoomInviteInfo.FromInviteString(invite);
        Assert.True(RoomController.instance.IsInRoom(info));
        Assert.False(RoomController.instance.IsInRoom(new RoomController.RoomInviteInfo { roomType = RoomController.RoomType.Workspace, identifier = "ws-team" }));
        // A string without the invite prefix parses to null rather than throwing.
        Assert.Null(RoomController.RoomInviteInfo.FromInviteString("hello"));

        // Joining a Content room is logged as the EnterLocation call with its multi-user flag and
        // session suffix, so the log line shows how JoinRoom dispatched.
        RoomController.instance.JoinRoom(new RoomController.RoomInviteInfo { roomType = RoomController.RoomType.Content, identifier = "meetingroom", isMultiUser = true, sessionSuffix = "s1" });
        Run("frames 2");
        Assert.Contains(Runtime.Log, l => l == "[Log] EnterLocation(meetingroom multiUser: True, sessionSuffix: s1)");
    }

    // 5.8: a guest gets the first-time help on every entry, a user only on the first one
    [Fact]
    public void TheFirstTimeHelpOpensForGuestsAlwaysAndForUsersOnce()
    {
        EnterRoom(Lab);
        // A guest entering Lab sees the first-time help.
        Assert.True(Values.FindByPath("Canvas/FirstTimeUserHelp").activeSelf);

        // The app restarts against the platform as the stored-login user. The first entry still
        // shows the help, but once it is closed, re-entering leaves it closed.
        StartApp("alice");
        Run("call RoomController RoomController.EnterLocation \"meetingroom\" true null false\nwait 8");
        Assert.True(Values.FindByPath("Canvas/FirstTimeUserHelp").activeSelf);
        Run("call Canvas/FirstTimeUserHelp Spaces.UI.FirstTimeUserHelpUI.Close\ncall RoomController RoomController.EnterLocation \"meetingroom\" true null false\nwait 8");
        Assert.False(Values.FindByPath("Canvas/FirstTimeUserHelp").activeSelf);
    }
    /// <summary>A room with portals: to alice's workspace ws-team and to a secret one (both checked), and a public one to the meeting room.</summary>
    const string PortalRoom = Floor + @"
object ToTeam Melritec.Spaces.Portal BoxCollider
set ToTeam Melritec.Spaces.Portal.workspaceIdentifier ""ws-team""
set ToTeam Melritec.Spaces.Portal.allowPublicAccess false
set ToTeam BoxCollider.isTrigger true
set ToTeam BoxCollider.size 2,2,1
set ToTeam Transform.localPosition 0,1,5
object ToSecret Melritec.Spaces.Portal BoxCollider
set ToSecret Melritec.Spaces.Portal.workspaceIdentifier ""ws-secret""
set ToSecret Melritec.Spaces.Portal.allowPublicAccess false
set ToSecret BoxCollider.isTrigger true
set ToSecret BoxCollider.size 2,2,1
set ToSecret Transform.localPosition 0,1,-5
object ToMeeting Melritec.Spaces.Portal BoxCollider
set ToMeeting Melritec.Spaces.Portal.contentIdentifier ""meetingroom""
set ToMeeting Melritec.Spaces.Portal.contentInstanceToken ""p1""
set ToMeeting BoxCollider.isTrigger true
set ToMeeting BoxCollider.size 2,2,1
set ToMeeting Transform.localPosition 5,1,0
";

    /// <summary>Alice (or a guest) in the built-in room with portals, against the platform stand-in.</summary>
    void EnterPortalRoom(string user = "alice")
    {
        StartApp(user);
        // Replacing Lab's scene source after StartApp makes the built-in Lab entered next contain
        // the three portals.
        Runtime.SceneSources["Lab"] = PortalRoom;
        // Same argument order as the failed entry earlier: identifier, scene, BuiltIn, multi-user
        // true and two nulls.
        Run("call RoomController RoomController.EnterRoom \"lab\" \"Lab\" BuiltIn true null null\nwait 8");
    }

    // 5.18: walking into a portal of a workspace one may enter enters it
    [Fact]
    public void WalkingIntoAPortalEntersItsWorkspace()
    {
        EnterPortalRoom();
        // The scene script adds only Portal components. A PortalHandler on ToTeam shows the app
        // attaches one at run time.
        Assert.NotNull(Values.FindByPath("ToTeam").GetComponent<Melritec.Spaces.PortalHandler>());

        // Moving the rig to 0,0.05,5 puts it inside ToTeam's 2x2x1 trigger, which enters workspace
        // ws-team after up to 10 waits.
        Run("move Rigs/Desktop 0,0.05,5\nwait 10");

        Assert.True(Logged("Player entered portal: ToTeam"));
        Assert.Equal("ws-ws-team", Session);
    }

    // 5.18 rule: a public portal enters its location without a check, in the session of its instance token
    [Fact]
    public void APublicPortalEntersItsLocationInstance()
    {
        EnterPortalRoom();
        // 5,0.05,0 lies inside ToMeeting's trigger. Its instance token "p1" becomes the session
        // suffix, giving "meetingroom-p1".
        Run("move Rigs/Desktop 5,0.05,0\nwait 10");
        Assert.Equal("meetingroom-p1", Session);
    }

    // 5.19: a portal to a workspace one has no access to is denied and lets nobody through; a refresh checks again
    [Fact]
    public void APortalWithoutAccessIsDeniedAndWithoutTheListClosed()
    {
        EnterPortalRoom();
        // The access check for ws-secret fails on entry already, since the stored-login user's
        // workspace list does not include it.
        Assert.True(Logged("PortalHandler: Access denied to portal destination."));
        // Walking into ToSecret's trigger at z -5 is refused, and the session stays "lab".
        Run("move Rigs/Desktop 0,0.05,-5\nwait 4");
        Assert.True(Logged("PortalHandler: User does not have access to this portal destination."));
        Assert.Equal("lab", Session);

        // RefreshAccessCheck must log exactly one more denial, which shows it runs the check
        // again.
        int denied = Runtime.Log.Count(l => l.EndsWith("Access denied to portal destination."));
        Run("call ToSecret Melritec.Spaces.PortalHandler.RefreshAccessCheck\nwait 2");
        Assert.Equal(denied + 1, Runtime.Log.Count(l => l.EndsWith("Access denied to portal destination.")));
    }

    // 5.19 rule: a guest, whose workspace list the platform refuses, finds a checked portal closed
    [Fact]
    public void AGuestFindsACheckedPortalClosed()
    {
        // A guest's workspace list is refused by the platform, so checked portals close. Walking
        // into ToTeam then leaves the session at "lab".
        EnterPortalRoom(user: null);
        Assert.True(Logged("PortalHandler: Portal closed due to backend connection failure."));
        Run("move Rigs/Desktop 0,0.05,5\nwait 4");
        Assert.Equal("lab", Session);
    }
    // 5.36: M mutes and unmutes, or talks while held with push-to-talk; Y toggles edit mode
    [Fact]
    public void TheActionHotkeysMuteTalkAndToggleEditMode()
    {
        // Earlier tests' settings listeners (a static event) are gone with their scenes
        foreach (var f in typeof(Spaces.SettingsManager).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
            .Concat(typeof(Spaces.Voice.PushToTalkController).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)))
            if (typeof(System.Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(null, null);
        EnterRoom(Lab);
        // MuteBool is the shared mute variable. Each M press toggles it, from unmuted to muted and
        // back.
        var mute = Asset<Spaces.SyncVars.BoolVar>("MuteBool");
        Run("key M\nframes 2");
        Assert.True(mute.Value);
        Run("key M\nframes 2");
        Assert.False(mute.Value);

        var modes = new System.Collections.Generic.List<GamemodeManager.Gamemode>();
        // Collects each gamemode change. Two Y presses must give exactly Edit, then Normal.
        GamemodeManager.Instance.OnGamemodeChanged += modes.Add;
        Run("key Y\nframes 2\nkey Y\nframes 2");
        Assert.Equal(new[] { GamemodeManager.Gamemode.Edit, GamemodeManager.Gamemode.Normal }, modes);

        // With push-to-talk on, holding M talks and unmutes, and releasing mutes again. No
        // exception from TalkRoutine may appear in the log.
        Run("call SettingsManager SettingsManager.OnPushToTalkToggleChanged true\nhold M\nwait 1");
        Assert.True(Spaces.Voice.PushToTalkController.IsTalking);
        Assert.False(mute.Value);
        Run("release M\nwait 1");
        Assert.True(mute.Value);
        Assert.DoesNotContain(Runtime.Log, l => l.StartsWith("[Exception]") && l.Contains("TalkRoutine"));
    }

    // 5.37: Tab, Delete, H, Return and Escape are heard by whoever listens
    [Fact]
    public void KeyPressesRaiseTheHotkeyEvents()
    {
        EnterRoom(Lab);
        var heard = new System.Collections.Generic.List<string>();
        // Each hotkey event appends its own word, so the final list shows both which events fired
        // and in what order.
        var keys = HotkeyManager.Instance;
        keys.OnChangePlayerViewHotkeyDown += () => heard.Add("view");
        keys.OnDeleteHotkeyDown += () => heard.Add("delete");
        keys.OnToggleHelpDown += () => heard.Add("help");
        keys.OnToggleChatDown += () => heard.Add("chat");
        keys.OnEscapeDown += () => heard.Add("escape");
        keys.OnClosePopup += () => heard.Add("close");

        // One frame after each key. Escape raises both the escape and close-popup events, in that
        // order.
        Run("key Tab\nframes 1\nkey Delete\nframes 1\nkey H\nframes 1\nkey Return\nframes 1\nkey Escape\nframes 1");

        Assert.Equal(new[] { "view", "delete", "help", "chat", "escape", "close" }, heard);
        // With the close-popup hotkey disabled, Escape raises only the escape event, adding one
        // entry.
        Run("call HotkeyManager HotkeyManager.DisableClosePopupHotkey\nkey Escape\nframes 1");
        Assert.Equal(new[] { "view", "delete", "help", "chat", "escape", "close", "escape" }, heard);
    }

    // 5.38: while typing, hotkeys and the rig pause, then come back
    [Fact]
    public void HotkeysAndTheRigPauseWhileTyping()
    {
        EnterRoom(Lab);
        // While paused, one wait of W leaves z at 0 to 2 decimals, and Escape does not open the
        // menu.
        Run("call HotkeyManager HotkeyManager.DisableHotkeysAndRig\nhold W\nwait 1\nrelease W\nkey Escape\nframes 2");
        Assert.Equal(0f, Values.FindByPath("Rigs/Desktop").transform.position.z, 2);
        Assert.False(Find<PlayerMenu>("Canvas/PlayerMenu").MenuIsOpen);

        // After EnableHotkeysAndRig the same keys move the rig past z 1.5 and open the menu.
        Run("call HotkeyManager HotkeyManager.EnableHotkeysAndRig\nhold W\nwait 1\nrelease W\nkey Escape\nframes 2");
        Assert.True(Values.FindByPath("Rigs/Desktop").transform.position.z > 1.5f);
        Assert.True(Find<PlayerMenu>("Canvas/PlayerMenu").MenuIsOpen);
    }
    // 5.33: the view key pulls the camera back behind the player, a wall (tagged Teleport) caps it, the key again returns
    [Fact]
    public void TheViewKeyPullsTheCameraBackUpToTheWalls()
    {
        EnterRoom(Lab);
        var camera = Values.FindByPath("Rigs/Desktop/Camera").transform;

        // Tab pulls the camera back to local z -1.5 and leaves first-person view.
        Run("key Tab\nwait 2");
        Assert.Equal(-1.5f, camera.localPosition.z, 1);
        Assert.False(Find<PlayerViewChanger>("Rigs/Desktop/Camera").IsFirstPersonView);

        // A wall tagged Teleport at z -0.8 behind the player caps the camera between -0.8 and
        // -0.01.
        Run("object Wall BoxCollider\nset Wall GameObject.tag \"Teleport\"\nset Wall BoxCollider.size 4,4,0.2\nset Wall Transform.localPosition 0,1.5,-0.8\nwait 2");
        Assert.InRange(camera.localPosition.z, -0.8f, -0.01f);

        // Tab again returns the camera to z 0 and first-person view.
        Run("key Tab\nwait 2");
        Assert.Equal(0f, camera.localPosition.z, 2);
        Assert.True(Find<PlayerViewChanger>("Rigs/Desktop/Camera").IsFirstPersonView);
    }
    // 5.17: a bundle's thumbnail from the platform fills the Image, also when it was asked for while hidden
    [Fact]
    public void ABundlePreviewShowsTheBundlesThumbnail()
    {
        StartApp();
        // The identifier is set while Thumb is inactive and only then activated, so the request
        // made while hidden must still fill the Image.
        Run("object Thumb Image AssetBundlePreview\nset Thumb GameObject.active false\ncall Thumb AssetBundlePreview.SetIdentifier \"meetingroom\"\nset Thumb GameObject.active true");

        // Until keeps polling until the sprite is set. The sprite's name ends with the thumbnail's
        // path on the platform server.
        Assert.True(Until(() => Find<UnityEngine.UI.Image>("Thumb").sprite != null));
        Assert.EndsWith("files/thumbnails/content/meetingroom", Find<UnityEngine.UI.Image>("Thumb").sprite.name);
    }
    // 5.28-5.31: on the mobile rig the stick walks (after its dead zone), the pad turns, the run button toggles sprint and its icon
    [Fact]
    public void TheMobileRigWalksWithTheStickTurnsWithThePadAndRuns()
    {
        EnterRoom(Lab);
        Run("call RigManager SpacesRigManager.ActivateRig @Rigs/Mobile:SpacesMobilePlayerRig\nwait 2");
        var stick = Find<Spaces.MobileControls.VirtualThumbstick>("Rigs/Mobile/Controls/Stick");
        var pad = Find<Spaces.MobileControls.VirtualTouchpad>("Rigs/Mobile/Controls/Pad");
        var rig = Find<Spaces.Spaces2DPlayerController>("Rigs/Mobile");
        // Builds a pointer event at a screen position for calling the virtual controls' handlers
        // directly.
        UnityEngine.EventSystems.PointerEventData At(float x, float y) => new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { position = new Vector2(x, y) };

        // A 20-pixel drag stays inside the dead zone and gives zero. A 120-pixel drag gives
        // exactly (0,1), which moves the rig past z 1 in one wait.
        stick.OnPointerDown(At(0, 0));
        stick.OnDrag(At(0, 20));
        Assert.Equal(Vector2.zero, stick.Value);
        stick.OnDrag(At(0, 120));
        Assert.Equal(new Vector2(0, 1), stick.Value);
        Run("wait 1");
        Assert.True(Values.FindByPath("Rigs/Mobile").transform.position.z > 1f);
        // Releasing the stick clears its pressed state, and one frame later the rig's move input
        // is zero.
        stick.OnPointerUp(At(0, 120));
        Assert.False(stick.IsPressed);
        Run("frames 1");
        Assert.Equal(Vector2.zero, rig.moveInput);

        float turned = rig.Rotation;
        // Dragging the pad 40 pixels, from x 10 to x 50, turns the rig by 10 degrees, i.e. a
        // quarter degree per pixel. Releasing zeroes the pad.
        pad.OnPointerDown(At(10, 0));
        Run("frames 1");
        pad.OnDrag(At(50, 0));
        Run("frames 1");
        Assert.Equal(turned + 10f, rig.Rotation, 2);
        pad.OnPointerUp(At(50, 0));
        Assert.Equal(Vector2.zero, pad.Value);

        // The walk-mode button toggles sprint and swaps the icon to the run sprite.
        Run("click Rigs/Mobile/Controls/_walkModeButton");
        Assert.True(rig.SprintInput);
        Assert.Equal("_runSprite", Find<UnityEngine.UI.Image>("Rigs/Mobile/Controls/_walkModeIcon").sprite.name);
    }
    // 5.26: the local player's anchors follow the current rig's root and head
    [Fact]
    public void TheLocalAnchorsFollowTheCurrentRig()
    {
        // The anchor manager's root and head are plain objects, which the manager attaches to the
        // current rig.
        EnterRoom(Lab + @"
object Anchors Spaces.PlayerRig.SpacesRigAnchorManager
object Anchors/Root
object Anchors/Head
set Anchors Spaces.PlayerRig.SpacesRigAnchorManager._localPlayerRoot @Anchors/Root
set Anchors Spaces.PlayerRig.SpacesRigAnchorManager._localPlayerHead @Anchors/Head
");
        // Root sits under the desktop rig and Head under the rig's head. After switching rigs,
        // Root's parent must be the mobile rig.
        Transform root = Values.FindByPath("Rigs/Desktop/Root").transform;
        Assert.NotNull(SpacesPlayerRig.Instance.Head.Find("Head"));

        Run("call RigManager SpacesRigManager.ActivateRig @Rigs/Mobile:SpacesMobilePlayerRig\nwait 2");
        Assert.Same(Values.FindByPath("Rigs/Mobile").transform, root.parent);
    }

    // 5.27: on the mobile rig (tablets) the listed action buttons are locked when their bar shows
    [Fact]
    public void ActionButtonsAreLockedOnTablets()
    {
        // The bar starts inactive and lists the Share button among those to lock.
        EnterRoom(Lab + @"
object Bar Spaces.TEMP_DeactivateActionButtonsOnTablet
object Bar/Share Spaces_UI_Button
set Bar GameObject.active false
set Bar Spaces.TEMP_DeactivateActionButtonsOnTablet._featureButtonsToDeactivate [@Bar/Share]
");
        // The bar is activated only after switching to the mobile rig, so its activation sees the
        // mobile rig and locks Share.
        Run("call RigManager SpacesRigManager.ActivateRig @Rigs/Mobile:SpacesMobilePlayerRig\nwait 2\nset Bar GameObject.active true\nframes 1");
        Assert.False(Find<Spaces_UI_Button>("Bar/Share").interactable);
    }
    // 5.44: the dev helper switches the rig when its rig type is changed in the inspector during play
    [Fact]
    public void TheRigTestHelperSwitchesTheRig()
    {
        EnterRoom(Lab + "object RigTest Spaces.Testing.SpacesRigManagerTest\n");
        // OnValidate is called directly after setting _rigType, so the helper switches the manager
        // to the mobile rig.
        Run("set RigTest Spaces.Testing.SpacesRigManagerTest._rigType Mobile\ncall RigTest Spaces.Testing.SpacesRigManagerTest.OnValidate\nwait 2");
        Assert.Equal(SpacesPlayerRigType.Mobile, SpacesRigManager.Instance.CurrentRigType);
    }
    // 5.30-5.31: on the mobile rig the keys walk (and stop on release), the mouse turns and tilts only with the right button held, the jump button jumps
    [Fact]
    public void TheMobileRigWalksWithKeysLooksWithTheRightMouseButtonAndJumps()
    {
        EnterRoom(Lab);
        Run("call RigManager SpacesRigManager.ActivateRig @Rigs/Mobile:SpacesMobilePlayerRig\nwait 2");
        var rig = Find<Spaces.Spaces2DPlayerController>("Rigs/Mobile");
        Transform body = Values.FindByPath("Rigs/Mobile").transform;

        // On the mobile rig, W moves the body past z 1.5, and move input returns to zero once W is
        // released.
        Run("hold W\nwait 1\nrelease W\nframes 1");
        Assert.True(body.position.z > 1.5f);
        Assert.Equal(Vector2.zero, rig.moveInput);

        float turned = rig.Rotation;
        // Without the right button, mouse movement does not turn the rig.
        Run("look 5 2\nframes 1");
        Assert.Equal(turned, rig.Rotation);
        // With Mouse1 held, look 5 2 turns by 10 and tilts the camera to -4, i.e. twice each delta
        // with the vertical one negated.
        Run("hold Mouse1\nlook 5 2\nframes 1\nrelease Mouse1");
        Assert.Equal(turned + 10f, rig.Rotation, 2);
        Assert.Equal(-4f, rig.CameraRotation.y, 2);

        float ground = body.position.y;
        // Ten frames after the jump button, the body must be more than 0.3 above its starting
        // height.
        Run("click Rigs/Mobile/Controls/_jumpButton\nframes 10");
        Assert.True(body.position.y > ground + 0.3f);
    }
    // 5.33: the mouse wheel pulls the camera back to the zoomed-out view, further, then in to first person; not while the left button is held
    [Fact]
    public void TheMouseWheelZoomsTheViewOutAndIn()
    {
        EnterRoom(Lab);
        var camera = Values.FindByPath("Rigs/Desktop/Camera").transform;
        var view = Find<PlayerViewChanger>("Rigs/Desktop/Camera");

        // Scrolling while the left button is held is ignored, so the camera stays at z 0.
        Run("hold Mouse0\nscroll -0.1\nwait 1\nrelease Mouse0\nframes 1");
        Assert.Equal(0f, camera.localPosition.z, 2);

        // The first scroll out goes to -1.5 and third-person view, and the second goes further to
        // -2.5.
        Run("scroll -0.1\nwait 2");
        Assert.Equal(-1.5f, camera.localPosition.z, 1);
        Assert.False(view.IsFirstPersonView);
        Run("scroll -0.1\nwait 2");
        Assert.Equal(-2.5f, camera.localPosition.z, 1);

        // Two scrolls in bring the camera back to z 0 to within 0.01, in first-person view.
        Run("scroll 0.1\nframes 1\nscroll 0.1\nwait 2");
        Assert.InRange(camera.localPosition.z, -0.01f, 0f);
        Assert.True(view.IsFirstPersonView);
    }
    /// <summary>A motion mode as a rig would have one (the app declares none).</summary>
    class TestMotionMode : Spaces.MotionMode { }

    // 5.32: the motion controller keeps one mode active and tells which mode was active before
    [Fact]
    public void TheMotionControllerKeepsOneModeActive()
    {
        // Built on a bare GameObject with no scene. The two modes are separate components of the
        // same subclass.
        var go = new GameObject("Motion");
        var controller = go.AddComponent<Spaces.MotionController>();
        var walk = go.AddComponent<TestMotionMode>();
        var fly = go.AddComponent<TestMotionMode>();
        var previous = new System.Collections.Generic.List<Spaces.MotionMode>();
        // The handler records the mode passed with each change. It receives the previously active
        // mode: null, then walk, then fly.
        controller.motionModeChanged += (c, mode) => previous.Add(mode);

        controller.SetMotionMode(walk);
        controller.SetMotionMode(fly);
        Assert.False(walk.IsActive);
        Assert.True(fly.IsActive);

        // Setting null deactivates fly, leaving no mode active.
        controller.SetMotionMode(null);
        Assert.False(fly.IsActive);
        Assert.Equal(new Spaces.MotionMode[] { null, walk, fly }, previous);
    }
    // 5.42: the throw hints show while the mouse holds a grabbable that is thrown on release, not one that stays kinematic
    [Fact]
    public void ThrowHintsShowWhileHoldingAThrowableGrabbable()
    {
        // The ball sits just in front of the player at z 1, on layer 8, without gravity, so it
        // stays in place to be grabbed.
        EnterRoom(Lab + @"
object Ball Grabbable SphereCollider
set Ball GameObject.layer 8
set Ball SphereCollider.radius 0.2
set Ball Rigidbody.useGravity false
set Ball Transform.localPosition 0,0.05,1
");
        var hint = Values.FindByPath("Canvas/OnScreenHelp/throwInfo");

        // Holding the left mouse button grabs the ball and shows the throw hint. Releasing hides
        // it.
        Run("hold Mouse0\nframes 3");
        Assert.True(hint.activeSelf);

        Run("release Mouse0\nframes 3");
        Assert.False(hint.activeSelf);

        // A grabbable that stays kinematic after the grab is not thrown, so grabbing it again must
        // not show the hint.
        Find<Pritatec.Grabbable>("Ball").StayKinematicAfterGrab = true;
        Run("hold Mouse0\nframes 3");
        Assert.False(hint.activeSelf);
    }
    // 5.43: after the bundle cache is cleared the start room's bundle is downloaded again instead of taken from the cache
    [Fact]
    public void AClearedBundleCacheDownloadsTheRoomAgain()
    {
        StartApp();
        // The first visit to the start room finds the bundle version in the cache.
        Run("call RoomController RoomController.GotoStartroom false\nwait 8");
        Assert.True(Logged("Version is in Cache - great!"));

        // ClearCache logs its result, which must be True. The log length then marks where the
        // reload's lines begin.
        Run("call RoomController AssetBundleLoader.ClearCache");
        Assert.True(Logged("ClearCache, result: True"));
        int cleared = Runtime.Log.Count;
        // The reload must not hit the cache and must fetch the campus bundle from the server's
        // files/bundles path.
        Run("call RoomController RoomController.GotoStartroom false\nwait 8");
        var reload = Runtime.Log.Skip(cleared).ToList();
        Assert.DoesNotContain("[Log] Version is in Cache - great!", reload);
        Assert.Contains("[Log] Got assetBundleURL: " + server.BaseUrl + "files/bundles/campus", reload);
    }
}
