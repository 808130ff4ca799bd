using System.Linq;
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

    /// <summary>
    /// A room with link button placeholders (a world button 3 m ahead; UI buttons 60 m ahead and
    /// behind the camera), world canvases at 10 and 80 m, media walls at 20 and 70 m and a quiz holder.
    /// </summary>
    const string Park = Floor + @"
set Floor BoxCollider.size 20,0.1,100
object Links/Site LinkButton
object Links/Site/Preview
set Links/Site LinkButton.url ""https://example.com""
set Links/Site LinkButton.label ""Website""
set Links/Site LinkButton.type VR
set Links/Site Transform.localPosition 0,1,3
object Links/Board Canvas LinkButton
object Links/Board/Preview
set Links/Board Canvas.renderMode WorldSpace
set Links/Board LinkButton.url ""https://example.org/board""
set Links/Board LinkButton.label ""Board""
set Links/Board LinkButton.labelColor 1,0,0
set Links/Board LinkButton.useBackground false
set Links/Board Transform.localPosition 0,1,60
object Behind/Board Canvas LinkButton
object Behind/Board/Preview
set Behind/Board Transform.localPosition 0,1,-10
object FarCanvas Canvas
set FarCanvas Canvas.renderMode WorldSpace
set FarCanvas Transform.localPosition 0,1,80
object NearCanvas Canvas
set NearCanvas Canvas.renderMode WorldSpace
set NearCanvas Transform.localPosition 0,1,10
object Walls/Near Spaces.MediaWall.MediaWallController
set Walls/Near GameObject.active false
set Walls/Near Transform.localPosition 0,1,20
object Walls/Far Spaces.MediaWall.MediaWallController
set Walls/Far Transform.localPosition 0,1,70
object Quizzes/Maths QuizHolder
set Quizzes/Maths Transform.localPosition 3,0,3
set Quizzes/Maths QuizHolder.quizData [{QuizQuestion=""2+2?"",QuizAnswers=[{Answer=""3"",IsCorrect=false},{Answer=""4"",IsCorrect=true}]}]
";

    // 10.19-10.21: beyond 50 m canvases are off, media walls and link buttons inactive; link buttons also out of view
    [Fact]
    public void DistantCanvasesMediaWallsAndLinkButtonsAreCulled()
    {
        EnterRoom(Park);
        Run("wait 1");

        Assert.True(Find<Canvas>("NearCanvas").enabled);
        Assert.False(Find<Canvas>("FarCanvas").enabled);
        Assert.True(GameObject.Find("Walls").transform.Find("Near").gameObject.activeSelf);
        Assert.False(GameObject.Find("Walls").transform.Find("Far").gameObject.activeSelf);
        Assert.False(GameObject.Find("Links/Board").transform.Find("UILinkButton(Clone)").gameObject.activeSelf);
        Assert.False(GameObject.Find("Behind/Board").transform.Find("UILinkButton(Clone)").gameObject.activeSelf);

        // the camera walks up to the board: in range and in view again
        Run("move Rigs/Desktop 0,0,35\nwait 1");
        Assert.True(GameObject.Find("Links/Board").transform.Find("UILinkButton(Clone)").gameObject.activeSelf);
        Assert.True(Find<Canvas>("FarCanvas").enabled);
        Assert.False(GameObject.Find("Behind/Board").transform.Find("UILinkButton(Clone)").gameObject.activeSelf);
    }

    // 10.22, 10.23: placeholders get a world or UI link button with the url, label and colours; a click asks, then opens
    [Fact]
    public void LinkButtonsAreSpawnedOnTheirPlaceholdersAndOpenTheirLinkAfterConfirmation()
    {
        EnterRoom(Park);

        Assert.Null(GameObject.Find("Links/Site/Preview"));
        var site = Find<Melritec.Spaces.VRLinkButton>("Links/Site/VRLinkButton(Clone)");
        Assert.Equal("https://example.com", site.url);
        Assert.Equal("Website", site.label.text);
        var board = GameObject.Find("Links/Board").GetComponentInChildren<Melritec.Spaces.UILinkButton>(true);
        Assert.Equal("https://example.org/board", board.url);
        Assert.Equal("Board", board.label.text);
        Assert.Equal(Color.red, board.label.color);
        Assert.False(board.buttonImage.enabled);

        Run("call Links/Site/VRLinkButton(Clone) Melritec.Spaces.VRLinkButton.OpenConfirmDialog\nframes 1");
        Assert.Equal("Möchten Sie den folgenden Link extern öffnen?\nhttps://example.com", Find<TextMeshProUGUI>("Rigs/Desktop/StartMenu/ConfirmDialog/textObject").text);
        Assert.DoesNotContain("[Log] Application.OpenURL(https://example.com)", Runtime.Log);
        Run("click Rigs/Desktop/StartMenu/ConfirmDialog/confirmButton\nframes 1");
        Assert.Contains("[Log] Application.OpenURL(https://example.com)", Runtime.Log);
    }

    // 10.24: a quiz per holder, built from the holder's questions, and the quiz popup
    [Fact]
    public void QuizzesAreSpawnedAtTheirHoldersWithAPopup()
    {
        EnterRoom(Park);

        var quiz = GameObject.Find("Quizzes/Maths").GetComponentInChildren<QuizHandler>();
        Assert.Equal(new Vector3(3, 0, 3), quiz.transform.position);
        Assert.Equal("2+2?", Assert.Single(quiz.quizData).QuizQuestion);
        Assert.True(quiz.Object.HasStateAuthority);
        Assert.NotNull(QuizPopup.Instance);
    }

    // 10.24: only the room's first user spawns the quizzes, and a player in a quiz's zone is asked (3.20); a quiz that
    // another player spawned takes the questions of the holder it stands on
    [Fact]
    public void AQuizSpawnedByAnotherPlayerTakesItsHoldersQuestions()
    {
        EnterRoom(Park + @"object Quizzes/Door QuizHolder
set Quizzes/Door QuizHolder.quizData [{QuizQuestion=""Open?"",QuizAnswers=[{Answer=""Yes"",IsCorrect=true}]}]
");
        Assert.Equal(2, Object.FindObjectsOfType<QuizHandler>().Length);
        // the player stands in the door's quiz zone, so the quiz asks this player
        Run("call Quizzes/Door/Quiz(Clone) QuizHandler.StartQuizFromBeginning\nframes 2");
        Assert.True(QuizPopup.Instance.IsPopupActive);

        Run("remote join Bob\nremote spawn Bob Prefabs/Quiz\nframes 1");

        var bobs = Object.FindObjectsOfType<QuizHandler>().Single(q => !q.Object.HasStateAuthority);
        Assert.Equal("Open?", Assert.Single(bobs.quizData).QuizQuestion);
    }

    // 10.30: the laser shows the info of what it hits and ends there
    [Fact]
    public void TheInfoBeamShowsTheInfoOfWhatItPointsAt()
    {
        Load("Beam", @"
object Pointer InfoBeam
object Pointer/LaserBeamTransform
object Pointer/LaserBeamTransform/LaserBeam
object Pointer/LaserBeamDot
set Pointer InfoBeam.raycastLayerMask -1
set Pointer InfoBeam.hideWhenNotAimingAtObject true
object Sign BoxCollider InfoObject
object Sign/Tag
set Sign Transform.localPosition 0,0,3
set Sign InfoObject.info @Sign/Tag
");
        Run("frames 2");
        Assert.True(GameObject.Find("Sign/Tag").activeSelf);
        Assert.Equal(2.5f, GameObject.Find("Pointer/LaserBeamTransform").transform.localScale.z, 3);

        Run("move Pointer 5,0,0\nwait 1.5");
        Assert.False(GameObject.Find("Sign").transform.Find("Tag").gameObject.activeSelf);
        Assert.False(GameObject.Find("Pointer").transform.Find("LaserBeamDot").gameObject.activeSelf);
    }

    // 10.31: the name tag of a player near the view centre within 15 m
    [Fact]
    public void NameTagsShowForPlayersInViewNearby()
    {
        EnterRoom(Floor);
        Run("remote join Bob\nframes 2\nmove Player(Bob) 0,0,5\nframes 2");
        Assert.True(GameObject.Find("Player(Bob)/InfoTag").activeSelf);

        Run("move Player(Bob) 0,0,20\nwait 1.5");
        Assert.False(GameObject.Find("Player(Bob)").transform.Find("InfoTag").gameObject.activeSelf);
        Run("move Player(Bob) 8,0,5\nwait 1.5");
        Assert.False(GameObject.Find("Player(Bob)").transform.Find("InfoTag").gameObject.activeSelf);
    }

    // 10.32: a focused field turns the hotkeys and the rig off until it loses focus (no headset: no VR keyboard)
    [Fact]
    public void TypingInAFieldLocksHotkeysUntilItLosesFocus()
    {
        EnterRoom(Floor + "object Form/Name TMP_InputField Spaces.SpacesInputFieldSettings\n");
        var field = Find<TMP_InputField>("Form/Name");

        field.onSelect.Invoke("");
        Assert.False(HotkeyManager.Instance.HotkeysEnabled);
        field.onDeselect.Invoke("");
        Assert.True(HotkeyManager.Instance.HotkeysEnabled);
    }

    // 10.33, 10.35, 10.36, 10.40, 10.42: mallets, curved world UI, scroll pass-through, the screen-share action button, spinner
    [Fact]
    public void SmallUiHelpersDoTheirOneThing()
    {
        EnterRoom(Floor + @"
object Board Canvas
set Board Canvas.renderMode WorldSpace
set Board GameObject.layer 5
object Hud Canvas
set Hud GameObject.layer 5
object Keyboard ShowHideMallets
object Keyboard/malletLeft
object Keyboard/malletRight
object List ScrollRect
object List/Field TMP_InputField InputFieldScrollPassThrough
object Actions ActionButtonManager
object Actions/screenshareButton Button
set Actions/screenshareButton GameObject.active false
object Spinner TurnImage
set Spinner TurnImage.turnStep 0,0,-30
");
        Assert.Equal(0, Find<CurvedUI.CurvedUISettings>("Board").Angle);
        Assert.Null(Find<CurvedUI.CurvedUISettings>("Hud"));

        Assert.True(GameObject.Find("Keyboard/malletLeft").activeSelf);
        Find<ShowHideMallets>("Keyboard").enabled = false;
        Assert.False(GameObject.Find("Keyboard").transform.Find("malletRight").gameObject.activeSelf);

        Find<InputFieldScrollPassThrough>("List/Field").OnScroll(new UnityEngine.EventSystems.PointerEventData(null) { scrollDelta = new Vector2(0, -50) });
        Assert.Equal(0.5f, Find<UnityEngine.UI.ScrollRect>("List").verticalNormalizedPosition, 3);

        Assert.True(GameObject.Find("Actions/screenshareButton").activeSelf);

        Quaternion before = GameObject.Find("Spinner").transform.localRotation;
        Run("wait 0.5");
        float turned = Quaternion.Angle(before, GameObject.Find("Spinner").transform.localRotation);
        Assert.True(turned >= 119.9f && System.Math.Abs(turned / 30 - System.Math.Round(turned / 30)) < 0.01, "turned " + turned);
    }

    // 10.41: a hand's toucher starts, keeps and ends touches on touchables
    [Fact]
    public void AHandsToucherForwardsTouches()
    {
        Load("Touch", @"
object Hand Fusion.XR.Shared.Rig.HardwareHand
object Hand/Tip Toucher SphereCollider Rigidbody
set Hand/Tip SphereCollider.isTrigger true
set Hand/Tip SphereCollider.radius 0.05
set Hand/Tip Rigidbody.isKinematic true
set Hand/Tip Transform.localPosition 0,0,-1
object Bell Touchable BoxCollider
set Bell BoxCollider.size 0.2,0.2,0.2
");
        var bell = Find<Touchable>("Bell");
        var seen = new System.Collections.Generic.List<string>();
        bell.onTouchStart.AddListener(t => seen.Add("start " + t.hardwareHand.name));
        bell.onTouchStay.AddListener(t => { if (!seen.Contains("stay")) seen.Add("stay"); });
        bell.onTouchEnd.AddListener(t => seen.Add("end"));

        Run("move Hand/Tip 0,0,0\nframes 3\nmove Hand/Tip 0,0,-1\nframes 2");
        Assert.Equal(new[] { "start Hand", "stay", "end" }, seen);
    }

    // 10.46: a grabbable carried over the pad tints it blue, dropped there green, and sits 0.2 above it
    [Fact]
    public void AGrabbableDroppedOnTheTestPadIsTintedAndPlacedOnIt()
    {
        Load("Drag", Hand + @"
object Ball Grabbable SphereCollider
set Ball GameObject.layer 8
set Ball SphereCollider.radius 0.1
set Ball Rigidbody.useGravity false
set Ball Grabbable.attachEaseInTime 0
object Pad Spaces.Testing.GrabbableDragOverTest BoxCollider MeshRenderer
set Pad BoxCollider.isTrigger true
set Pad BoxCollider.size 0.5,0.5,0.5
set Pad Transform.localPosition 2,0,0
");
        var pad = Find<MeshRenderer>("Pad");
        Run("frames 1\nmove Origin/Hand 0,0,-0.12\nhold RightHand.triggerButton\nframes 2\nmove Origin/Hand 2,0,-0.12\nframes 3");
        Assert.Equal(Color.blue, pad.PropertyBlock.GetColor("_BaseColor"));

        Run("release RightHand.triggerButton\nframes 1");
        Assert.Equal(Color.green, pad.PropertyBlock.GetColor("_Color"));
        Assert.Equal(new Vector3(2, 0.2f, 0), Find<Transform>("Ball").position);
    }
}
