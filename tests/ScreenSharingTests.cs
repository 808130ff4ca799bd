using Fusion;
using Spaces;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// Screen sharing, culling, link buttons, quizzes and the other small components of area 10, through
/// the app's main scene and a built-in room with their markers.
/// </summary>
public class ScreenSharingTests : EngineTest
{
    /// <summary>A room with a screen-share marker of size 2 and its start button.</summary>
    const string Lab = Floor + @"
object Screens/Wall SpacesFixedScreenSharingScreen
object Screens/Wall/StartButton
set Screens/Wall Transform.localPosition 0,1.5,5
set Screens/Wall SpacesFixedScreenSharingScreen.size 2
set Screens/Wall/StartButton Transform.localPosition 1.5,-0.5,0
set Screens/Wall SpacesFixedScreenSharingScreen.vrStartButton @Screens/Wall/StartButton
";
    const string Share = "ScreenShare(Clone)";

    static ScreenSharingEmitter Emitter => Find<ScreenSharingEmitter>(Share + "/Emitter");
    static SpacesEmissionOrchestrator Orchestrator => Find<SpacesEmissionOrchestrator>(Share + "/Orchestrator");

    // 10.10: one screen per marker, laid out from the marker, its owner's share opened at once
    [Fact]
    public void ARoomMarkerGetsASizedScreenWithAStartButton()
    {
        EnterRoom(Lab);

        GameObject screen = GameObject.Find(Share);
        Assert.Single(Object.FindObjectsOfType<ScreenSharingController>());
        Assert.Equal(new Vector3(2, 2, 2), screen.transform.localScale);
        Assert.Equal(1.62f, screen.GetComponentInChildren<Camera>(true).orthographicSize, 3);
        Transform start = screen.transform.Find("startButton");
        Assert.Equal(new Vector3(1.5f, 1, 5), start.position);
        Assert.Equal("Screensharing", start.GetComponentInChildren<TextMeshPro>().text);
        Assert.False(GameObject.Find("Screens").transform.Find("Wall").gameObject.activeSelf);
        Assert.NotNull(screen.transform.Find("ScreenRecorder(Clone)"));
        Assert.True(screen.transform.Find("EmitterMenu").gameObject.activeSelf);
        Assert.False(screen.transform.Find("Receiver").gameObject.activeSelf);
    }

    // 10.11, 10.13, 10.14, 10.15: pick the desktop, preview it, claim the screen under a name; stop and cancel
    [Fact]
    public void PickingADesktopSharesItUnderTheSharersNameUntilStopped()
    {
        EnterRoom(Lab);
        Run($"type {Share}/EmitterMenu/nameField \"Alice screen\"\ncall {Share}/EmitterMenu SpacesEmitterMenu.UpdateEmitterName\nclick {Share}/EmitterMenu/Desktops/Desktop0\nframes 3");

        Assert.Equal(ScreenSharingEmitter.Status.Emitting, Emitter.status);
        Assert.Equal(0, Emitter.screenRecorder.DesktopIndex);
        Assert.Equal(Object.FindObjectOfType<NetworkRunner>().LocalPlayer, Orchestrator.EmittingPlayer);
        Assert.Equal("Alice screen", Orchestrator.EmittingPlayerName.ToString());
        Assert.Same(Find<MeshRenderer>(Share + "/Screen"), Emitter.previewRenderer);
        Assert.True(GameObject.Find("Canvas/ScreenSharePreview/parent/Desktop0(Clone)").activeSelf);
        Assert.False(Find<UnityEngine.UI.Button>(Share + "/Canvas/StartSharing").gameObject.activeSelf);

        // the preview's button stops it again (one click, one toggle)
        Run("click Canvas/ScreenSharePreview/parent/Desktop0(Clone)\nframes 3");
        Assert.Equal(ScreenSharingEmitter.Status.Idle, Emitter.status);
        Assert.Equal(PlayerRef.None, Orchestrator.EmittingPlayer);
        Assert.True(GameObject.Find(Share + "/EmitterMenu/Desktops/Desktop0").activeSelf);

        Run($"call {Share} ScreenSharingController.CancelScreenShare\nframes 2");
        Assert.Null(GameObject.Find(Share).transform.Find("ScreenRecorder(Clone)"));
        Assert.False(GameObject.Find(Share).transform.Find("EmitterMenu").gameObject.activeSelf);
        Assert.True(GameObject.Find(Share).transform.Find("Receiver").gameObject.activeSelf);
    }

    // 10.15, 10.47: the inspector's buttons start and stop; another player's claim stops the local share
    [Fact]
    public void AnotherSharerOnTheSameScreenStopsTheLocalShare()
    {
        EnterRoom(Lab);
        Run($"call {Share}/Orchestrator SpacesEmissionOrchestrator.StartEmitting\nframes 2");
        Assert.Equal(ScreenSharingEmitter.Status.Emitting, Emitter.status);
        Run($"call {Share}/Orchestrator SpacesEmissionOrchestrator.StopEmitting\nframes 2");
        Assert.Equal(ScreenSharingEmitter.Status.Idle, Emitter.status);

        Run($"call {Share}/Orchestrator SpacesEmissionOrchestrator.StartEmitting\nframes 2\nremote join Bob");
        Orchestrator.SetEmitter(7, "Bob");
        Run("frames 3");

        Assert.Equal(ScreenSharingEmitter.Status.Idle, Emitter.status);
        Assert.Contains(Runtime.Log, l => l.StartsWith("[Warning] Another player") && l.Contains("stopping local emission"));
    }

    // 10.11 rule: participants of an event may not share unless the customer allows it
    [Fact]
    public void ParticipantsAreRefusedScreenSharing()
    {
        EnterRoom(Lab);
        Run($"call {Share} ScreenSharingController.CancelScreenShare\nframes 2");
        Singleton<LocalPlayer>.Instance.LocalAppUser.event_user = new Melritec.Spaces.Platform.SpacesPlatformClient.EventUser { event_role = "participant" };

        Run($"call {Share} ScreenSharingController.InitScreenShare\nframes 2");
        Assert.Contains("[Error] No permission for screensharing.", Runtime.Log);
        Assert.Equal("permission denied", Find<TMP_Text>("Canvas/InfoPopup/messageText").text);
        Assert.Null(GameObject.Find(Share).transform.Find("ScreenRecorder(Clone)"));

        Asset<CustomizationSetting>("Settings").allowScreensharingForParticipants = true;
        Run($"call {Share} ScreenSharingController.InitScreenShare\nframes 2");
        Assert.NotNull(GameObject.Find(Share).transform.Find("ScreenRecorder(Clone)"));
    }

    // 10.12: delete after confirmation; the owner leaving the room takes the screen along
    [Fact]
    public void AScreenIsDeletedAfterConfirmationOrWhenItsOwnerLeaves()
    {
        EnterRoom(Lab);
        Run($"call {Share} ScreenSharingController.OnDeleteButton\nframes 1");
        Assert.Equal("Bildschirmübertragung wirklich löschen?", Find<TextMeshProUGUI>(Share + "/ConfirmDialog/textObject").text);
        Run($"click {Share}/ConfirmDialog/cancelButton\nframes 2");
        Assert.NotNull(GameObject.Find(Share));
        Run($"call {Share} ScreenSharingController.OnDeleteButton\nclick {Share}/ConfirmDialog/confirmButton\nframes 2");
        Assert.Null(GameObject.Find(Share));
        Assert.DoesNotContain(Runtime.Log, l => l.StartsWith("[Error] Despawn"));

        Run("call RoomController RoomController.EnterRoom \"lab\" \"Lab\" BuiltIn true null null\nwait 8");
        Assert.NotNull(GameObject.Find(Share));
        Run("call RoomController RoomController.GotoStartroom false\nframes 2");
        Assert.Null(GameObject.Find(Share));
    }
}
