using Fusion;
using Spaces;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// Rooms, rigs and movement (area 5) through the app's main scene and a built-in room.
/// </summary>
public class RoomTests : EngineTest
{
    const string Lab = Floor;

    [Fact]
    public void ARoomPlayedAloneRunsInASingleSession()
    {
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
        Run("call RoomController RoomController.GotoStartroom false\nwait 8");
        Run("call RoomController RoomController.EnterRoom \"nowhere\" \"Nowhere\" BuiltIn true null null\nwait 4");

        Assert.Equal("<color=red>Loading room failed!</color>", Find<TMP_Text>("Canvas/LoadingRoom/Message").text);
        Assert.Null(Object.FindObjectOfType<NetworkRunner>());
        Run("wait 8");
        Assert.True(RoomController.InStartroom);
    }

    [Fact]
    public void ARoomAloneTellsTheSdkItHasLoadedAndCanBeReloaded()
    {
        int loaded = 0;
        Melritec.Spaces.SDK.SpacesHelper.OnRoomFullyLoaded = () => loaded++;
        EnterRoom(Lab, multiUser: false);
        Assert.Equal(1, loaded);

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

        Run("hold W\nwait 1\nrelease W");
        Assert.True(Values.FindByPath("Rigs/Desktop").transform.position.z > 1.5f);

        Run("key F\nframes 2");
        Assert.Equal(DesktopMovementModeController.MovementMode.Flight, Find<DesktopMovementModeController>("Rigs/Desktop").CurrentMode);

        Run("move Rigs/Desktop 0,-150,0\nframes 3");
        Assert.True(Values.FindByPath("Rigs/Desktop").transform.position.y > -1f);
    }

    [Fact]
    public void FlightCannotBeSwitchedOnInTheStartRoom()
    {
        EnterRoom(Lab);
        Run("call RoomController RoomController.GotoStartroom false\nwait 8\nkey F\nframes 2");

        Assert.Equal(DesktopMovementModeController.MovementMode.Walk, Find<DesktopMovementModeController>("Rigs/Desktop").CurrentMode);
    }

    [Fact]
    public void TheHeightControllerRaisesAndLowersThePlayer()
    {
        EnterRoom(Lab);
        var body = Find<CharacterController>("Rigs/Desktop");
        float height = body.height;

        Run("call Rigs/Desktop Melritec.Spaces.HeightController.MoveUp");
        Assert.True(body.height > height);
        Run("call Rigs/Desktop Melritec.Spaces.HeightController.MoveDown");
        Assert.Equal(height, body.height, 4);
    }

    [Fact]
    public void TheRoomsTeleportMapMovesThePlayerToTheButtonsTarget()
    {
        EnterRoom(Lab + @"
object Stage
set Stage Transform.localPosition 5,0,5
object Map SpacesTeleportMap
object Map/ToStage SpacesTeleportMapButton
set Map/ToStage SpacesTeleportMapButton.target @Stage
set Map/ToStage SpacesTeleportMapButton.buttonText ""Stage""
");
        Run("click Spawners/Markers/teleportMapRoot/Map/Stage\nframes 3");

        Vector3 at = Values.FindByPath("Rigs/Desktop").transform.position;
        Assert.Equal(5f, at.x, 2);
        Assert.Equal(5f, at.z, 2);
    }

    [Fact]
    public void EscapeOpensAndClosesThePlayerMenuInARoom()
    {
        EnterRoom(Lab);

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
        manager.rigChanged += (sender, e) => changes++;
        Run("move Rigs/Desktop 2,0.05,3");

        Run("call RigManager SpacesRigManager.ActivateRig @Rigs/Mobile:SpacesMobilePlayerRig\nwait 2");
        Assert.Equal(SpacesPlayerRigType.Mobile, SpacesPlayerRig.Instance.RigType);
        Assert.False(Values.FindByPath("Rigs/Desktop").activeSelf);
        Assert.Equal(2f, Values.FindByPath("Rigs/Mobile").transform.position.x, 2);
        Assert.False(Input.simulateMouseWithTouches);

        Run("call RigManager SpacesRigManager.ActivateRig @Rigs/Desktop:SpacesDesktopPlayerRig\nwait 2");
        Assert.Equal(SpacesPlayerRigType.Desktop, SpacesPlayerRig.Instance.RigType);
        Assert.True(Input.simulateMouseWithTouches);
        Assert.Equal(2, changes);
    }

    [Fact]
    public void RoomContentReadsInputAndPausesHotkeysThroughItsReceiver()
    {
        EnterRoom(Lab + "object Kiosk SpacesInputReceiver\n");
        var receiver = Find<Melritec.Spaces.SDK.SpacesInputReceiver>("Kiosk");

        Assert.Same(Values.FindByPath("Rigs/Desktop"), receiver.Desktop_Rig());
        Run("hold W\nframes 2");
        Assert.Equal(1f, receiver.Input_Y());
        Run("release W");

        receiver.DisableHotkeysDelegate();
        Run("key Escape\nframes 2");
        Assert.False(Find<PlayerMenu>("Canvas/PlayerMenu").MenuIsOpen);
        receiver.EnableHotkeysDelegate();
        Run("key Escape\nframes 2");
        Assert.True(Find<PlayerMenu>("Canvas/PlayerMenu").MenuIsOpen);
    }

    [Fact]
    public void RoomContentAsksTheAppToEnterAnotherRoom()
    {
        EnterRoom(Lab);

        Melritec.Spaces.SDK.SpacesRoomHelper.LoadContent("meetingroom", true);
        Run("frames 2");

        Assert.Contains(Runtime.Log, l => l.StartsWith("[Log] EnterRoom, NetworkRoom: ") && l.EndsWith("Room AssetBundle: meetingroom, LoadMode: OnlinePlatform"));
    }

    [Fact]
    public void TheOnScreenHelpFitsTheRoomAndHToggles()
    {
        EnterRoom(Lab);
        Assert.True(Values.FindByPath("Canvas/OnScreenHelp/multiUserInfo").activeSelf);
        Assert.False(Values.FindByPath("Canvas/OnScreenHelp/startRoomInfo").activeSelf);

        Run("key H\nframes 2");
        Assert.False(Values.FindByPath("Canvas/OnScreenHelp/multiUserInfo").activeSelf);
        Run("key H\nframes 2");
        Assert.True(Values.FindByPath("Canvas/OnScreenHelp/multiUserInfo").activeSelf);
    }
}
