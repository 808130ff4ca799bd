using System.Linq;
using Spaces;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.XR;
using UnityEngine.XR.Management;
using Xunit;

/// <summary>
/// The VR paths of the app with a simulated headset and controllers (the host's "device" command):
/// the VR rig, the XR menu button, the own avatar on the VR rig, the VR keyboard and its haptics.
/// </summary>
public class VRTests : EngineTest
{
    const string Headset = "device Head \"Oculus Quest\"\ndevice LeftHand \"Oculus Touch Controller\"\ndevice RightHand \"Oculus Touch Controller\"";

    static bool Logged(string text) => Runtime.Log.Any(l => l.Contains(text));

    // 5.25: with a headset the rig manager starts XR and shows the VR rig; back to desktop stops XR
    [Fact]
    public void A_headset_at_start_activates_the_VR_rig_and_desktop_stops_XR()
    {
        Run(Headset);
        EnterRoom(Floor, multiUser: false);
        SpacesRigManager rigs = SpacesRigManager.Instance;
        Assert.Equal(SpacesPlayerRigType.VR, rigs.CurrentRigType);
        Assert.NotNull(XRGeneralSettings.Instance.Manager.activeLoader);
        Assert.True(XRSettings.isDeviceActive);
        Assert.Equal(CurvedUIInputModule.CUIControlMethod.CUSTOM_RAY, CurvedUIInputModule.ControlMethod);
        Assert.Equal(rigs.VRRig.MainCamera, Object.FindObjectOfType<CurvedUIInputModule>().EventCamera);
        Assert.False(LocalPlayerHandsController.Instance.hideAvatarHands);

        Run("set Rigs/VR Transform.position 1,0,2\nframes 1");
        rigs.ActivateRig(rigs.DesktopRig);
        Run("frames 3");
        Assert.Equal(SpacesPlayerRigType.Desktop, rigs.CurrentRigType);
        Assert.Null(XRGeneralSettings.Instance.Manager.activeLoader);
        Assert.False(XRSettings.isDeviceActive);
        Assert.False(rigs.VRRig.gameObject.activeSelf);
        Assert.Equal(new Vector2(1, 2), new Vector2(rigs.DesktopRig.transform.position.x, rigs.DesktopRig.transform.position.z));
        Assert.True(Logged("VR stopped"));
    }

    // 5.35: in VR the left controller's menu button opens and closes the player menu
    [Fact]
    public void The_XR_menu_button_toggles_the_player_menu()
    {
        Run(Headset);
        EnterRoom(Floor, multiUser: false);
        Run("key LeftHand.menuButton\nframes 2");
        Assert.True(PlayerMenu.Instance.MenuIsOpen);
        Run("key LeftHand.menuButton\nframes 2");
        Assert.False(PlayerMenu.Instance.MenuIsOpen);
        Assert.DoesNotContain(Runtime.Log, l => l.StartsWith("[Exception]") && l.Contains("GetPlayerMenuDown"));
    }

    // 9.20, 9.21, 9.24: the own avatar on the VR rig gets VRIK on the controllers' anchors, its height scale and hand fading
    [Fact]
    public void The_own_avatar_in_VR_follows_the_controllers_and_fades_the_VR_hands()
    {
        ReadyPlayerMe.StandIn.AvatarService.Clear();
        ReadyPlayerMe.StandIn.AvatarService.Register("avatarbuiltin00000000001", ReadyPlayerMe.Core.BodyType.FullBody, ReadyPlayerMe.Core.OutfitGender.Masculine);
        FreshAppStatics();
        LocalPlayer.LocalUserBodyHeight = 1.87f;
        Run(Headset);
        EnterRoom(Floor);
        LocalPlayer.Instance.SetLocalAppUser(new Melritec.Spaces.Platform.SpacesPlatformClient.AppUser { username = "Alice", unique_username = "alice", rpm_avatar_id = "avatarbuiltin00000000001" });
        Run("frames 3");

        const string Me = "Player(Clone)";
        LoadRPMAvatarIK loader = Find<LoadRPMAvatarIK>(Me + "/Avatar");
        Assert.Equal(Values.FindByPath("Rigs/VR/LeftHand/Anchor").transform, loader.leftHandAnchor);
        Assert.Equal(Values.FindByPath("Rigs/VR/RightHand/Anchor").transform, loader.rightHandAnchor);
        RootMotion.FinalIK.VRIK ik = Values.FindByPath(Me).GetComponentInChildren<RootMotion.FinalIK.VRIK>();
        Assert.NotNull(ik);
        Assert.Equal(Vector3.zero, ik.GetComponent<RPM_AvatarRigReferences>().GetHead.localScale);
        Assert.Equal(1.1f, ik.references.root.localScale.x, 3);

        ChangeVisibilityOnDistance fade = Values.FindByPath(Me + "/Avatar/Left VR Hand Visibility Manager").GetComponent<ChangeVisibilityOnDistance>();
        Assert.Equal(Values.FindByPath(Me + "/LeftHand").transform, fade.vrHand);
        Vector3 avatarHand = fade.avatarHand.position;
        Renderer mesh = Find<SkinnedMeshRenderer>(Me + "/LeftHand/HandMesh");
        // The network hand follows the VR controller.
        Transform controller = Values.FindByPath("Rigs/VR/LeftHand").transform;
        controller.position = avatarHand;
        Run("frames 2");
        Assert.Equal(0f, mesh.material.color.a, 3);
        controller.position = avatarHand + Vector3.up;
        Run("frames 2");
        Assert.Equal(1f, mesh.material.color.a, 3);
        Assert.DoesNotContain(Runtime.Log, l => l.StartsWith("[Exception]") && !l.Contains("OnDestroy"));
    }

    // 10.1: on the VR rig push-to-talk stays off and the microphone open, even with the setting on
    [Fact]
    public void Push_to_talk_does_not_act_in_VR()
    {
        FreshAppStatics();
        Run(Headset);
        EnterRoom(Floor, multiUser: false);
        Run("toggle SettingsManager/pushToTalkToggle on\nframes 1");
        Assert.True(SettingsManager.UsePushToTalk);
        Assert.False(Spaces.Voice.PushToTalkController.PushToTalkEnabled);
        Assert.False(Asset<Spaces.SyncVars.BoolVar>("MuteBool").Value);
    }

    // 10.32, 6.6: a focused field (the chat's message field) opens the VR keyboard with its text and locks the hotkeys; confirm
    // writes the text back
    [Fact]
    public void A_focused_field_opens_the_VR_keyboard_and_takes_its_text()
    {
        Run(Headset);
        EnterRoom(Floor, multiUser: false);
        const string Field = "Canvas/Chat/Input/_textInput";
        Run("call Canvas/PlayerMenu PlayerMenu.OpenChatPanel\nframes 1\nset " + Field + " TMP_InputField.text \"old\"");
        VRKB.KeyboardBehaviour keyboard = Object.FindObjectOfType<VRKB.KeyboardBehaviour>(true);
        Run("mouse " + Field + "\nwait 0.1");
        Assert.True(keyboard.gameObject.activeSelf);
        Assert.Equal("old", keyboard.Text);
        Assert.False(HotkeyManager.Instance.HotkeysEnabled);
        keyboard.OnConfirm.Invoke("new text");
        Assert.Equal("new text", Find<TMPro.TMP_InputField>(Field).text);
        Assert.False(keyboard.gameObject.activeSelf);
        Assert.True(HotkeyManager.Instance.HotkeysEnabled);
    }

    // 10.34: a key pressed by a controller's collider vibrates that controller; other colliders do nothing
    [Fact]
    public void A_key_press_vibrates_the_pressing_controller()
    {
        Load("Keys", "object Haptics VRKB.HapticsManagerOculus\nobject Key VRKB.KeyBehaviour\nobject Hand VRKB.OculusControllerBehaviour\nobject Hand/Tip SphereCollider\nobject Stick SphereCollider\n");
        var haptics = Find<VRKB.HapticsManagerOculus>("Haptics");
        haptics.OnKeyPress(Find<VRKB.KeyBehaviour>("Key"), Find<SphereCollider>("Hand/Tip"), false);
        haptics.OnKeyPress(Find<VRKB.KeyBehaviour>("Key"), Find<SphereCollider>("Stick"), false);
        Assert.Equal(1, Find<VRKB.OculusControllerBehaviour>("Hand").Vibrations);
        AssertNoErrors();
    }

    // 8.23: in VR the journal's title and text fields type through the VR keyboard; the in-world journal opens without its image
    // browser, so leaving a field closes the keyboard
    [Fact]
    public void Journal_fields_type_through_the_VR_keyboard()
    {
        Run(Headset);
        EnterRoom(Floor, multiUser: false);
        LocalPlayer.Instance.SetLocalAppUser(new Melritec.Spaces.Platform.SpacesPlatformClient.AppUser { username = "bob", event_user = new Melritec.Spaces.Platform.SpacesPlatformClient.EventUser { event_role = "participant" } });
        Run("click Canvas/JournalToggleButton\nwait 1");
        Assert.True(Values.FindByPath("Canvas/Journal/InWorldPanel").activeSelf);
        var journal = Find<Melritec.Spaces.JournalController>("JournalController");
        VRKB.KeyboardBehaviour keyboard = Object.FindObjectOfType<VRKB.KeyboardBehaviour>(true);
        var title = Find<TMPro.TMP_InputField>("JournalController/inWorldTitleField");
        title.text = "Day 1";
        journal.OnXRTitleFieldFocusStart();
        Assert.True(keyboard.gameObject.activeSelf);
        Assert.Equal("Day 1", keyboard.Text);
        keyboard.OnConfirm.Invoke("Day 2");
        Assert.Equal("Day 2", title.text);
        journal.OnXRTitleFieldFocusEnd();
        Assert.False(keyboard.gameObject.activeSelf);

        var field = Object.FindObjectOfType<Melritec.Spaces.JournalTextField>();
        var input = field.GetComponentInChildren<TMPro.TMP_InputField>();
        input.text = "notes";
        input.onSelect.Invoke(input.text);
        Assert.True(keyboard.gameObject.activeSelf);
        Assert.Equal("notes", keyboard.Text);
        keyboard.OnConfirm.Invoke("more notes");
        Assert.Equal("more notes", field.GetText());
        Assert.Equal("more notes", input.text);
        input.onDeselect.Invoke(input.text);
        Assert.False(keyboard.gameObject.activeSelf);
        keyboard.OnConfirm.Invoke("later");
        Assert.Equal("more notes", field.GetText());
    }

    // 8.23, 4.x dialogs: in VR the input dialog asks through the VR keyboard, not the desktop dialog
    [Fact]
    public void The_input_dialog_uses_the_VR_keyboard()
    {
        Run(Headset);
        EnterRoom(Floor, multiUser: false);
        var dialog = Find<ModalInputDialog>("Canvas/ModalInputDialog");
        string answer = null;
        dialog.OpenInputDialog("Name", s => answer = s, null, "Al");
        Assert.True(dialog.xrKeyboard.gameObject.activeSelf);
        Assert.False(dialog.desktopDialog.activeSelf);
        Assert.Equal("Name", dialog.xrKeyboard.PlaceholderText);
        Assert.Equal("Al", dialog.xrKeyboard.Text);
        dialog.xrKeyboard.OnConfirm.Invoke("Alice");
        Run("frames 1");
        Assert.Equal("Alice", answer);
        Assert.False(dialog.xrKeyboard.gameObject.activeSelf);
        Assert.True(HotkeyManager.Instance.HotkeysEnabled);
    }
}
