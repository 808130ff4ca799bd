/*
 * Reads keyboard and XR controller input every frame and turns it into menu, mute, edit-mode,
 * flight, height, view, delete, help, chat and popup actions, each gated by a master flag and its
 * own flag. When a room loads it finds every SpacesInputReceiver and hands it input lambdas and
 * delegates. Those delegates let receiver code flip the flags, lock movement and teleporting,
 * force view or flight modes, switch tracking and rendering modes, and mute the player. It records
 * which scenes held receivers and rewires every receiver again when one of those scenes is loaded.
 * heightController and playerMenu are set only through InitHeightController and InitPlayerMenu.
 */
using Pritatec;
using Melritec.Spaces.SDK;
using Spaces;
using Spaces.SyncVars;
using Spaces.UI;
using System;
using System.Collections.Generic;
using Spaces.Common;
using Spaces.EditMode;
using Spaces.Voice;
using Spaces.Networking;
using Unity.XR.CoreUtils;
using UnityEngine;
using SceneManager = UnityEngine.SceneManagement.SceneManager;
using UnityEngine.XR;
using UnityEngine.SpatialTracking;

public class HotkeyManager : Singleton<HotkeyManager>
{
    /// <summary>
    /// Escape is also the default for closePopupHotkey, so one press can both toggle the menu and
    /// raise OnClosePopup when both flags are on.
    /// </summary>
    [SerializeField]
    KeyCode menuHotkey = KeyCode.Escape;
    [SerializeField]
    KeyCode muteHotkey = KeyCode.M;
    [SerializeField]
    KeyCode editHotkey = KeyCode.Y;
    [SerializeField]
    KeyCode changePlayerViewHotkey = KeyCode.Tab;
    [SerializeField]
    KeyCode toggleFlightModeHotkey = KeyCode.F;
    [Space]
    [SerializeField]
    KeyCode downHotkey = KeyCode.Q;
    [SerializeField]
    KeyCode upHotkey = KeyCode.E;
    [SerializeField]
    KeyCode deleteHotkey = KeyCode.Delete;
    [SerializeField]
    KeyCode toggleHelpHotkey = KeyCode.H;
    [SerializeField]
    KeyCode toggleChatHotkey = KeyCode.Return;
    [SerializeField]
    KeyCode closePopupHotkey = KeyCode.Escape;


    /// <summary>
    /// Shared mute state: Mute and Unmute read Value to skip redundant changes, while the mute
    /// hotkey in Update flips it directly.
    /// </summary>
    [SerializeField]
    BoolVar muteBool;
    [SerializeField]
    SpacesDesktopPlayerController desktopPlayerController;
    [SerializeField]
    GameObject xr_rig;
    [SerializeField]
    GameObject vrBeam;
    [SerializeField]
    GameObject vrCursor;
    [SerializeField]
    GameObject vrCursor360;
    /// <summary>
    /// Both teleporters are always switched together by DisablePlayerMovement and
    /// EnablePlayerMovement.
    /// </summary>
    [SerializeField]
    Pritatec.Teleporter.Teleporter rightTeleporter;
    [SerializeField]
    Pritatec.Teleporter.Teleporter leftTeleporter;
    [SerializeField]
    FirstTimeUserHelpUI firstTimeUserHelpUI;

    /// <summary>
    /// If this stays null, ToggleMenu outside the start room does nothing unless the main menu is
    /// open.
    /// </summary>
    PlayerMenu playerMenu;
    Melritec.Spaces.HeightController heightController;
    DesktopMovementModeController movementModeController;
    SYLERIX_Controller[] controllers;
    /// <summary>
    /// Static cache shared by every instance and filled lazily by MainMenu.
    /// </summary>
    static MainMenuUI mainMenu;

    public event Action OnEscapeDown;
    public event Action OnChangePlayerViewHotkeyDown;
    public event Action OnDeleteHotkeyDown;
    public event Action OnToggleHelpDown;
    public event Action OnToggleChatDown;
    public event Action OnClosePopup;

    public static MainMenuUI MainMenu
    {
        get
        {
            if(mainMenu == null)
            {
                // The true argument includes inactive objects, so a hidden menu is still found.
                // The search runs again whenever the cache compares equal to null, which includes
                // a destroyed Unity object.
                mainMenu = FindObjectOfType<MainMenuUI>(true);
            }

            return mainMenu;
        }
    }

    /// <summary>
    /// Master switch: while false, Update returns before checking any key, whatever the per-key
    /// flags say.
    /// </summary>
    bool enableHotkeys = true;
    bool enableMuteHotkey = true;
    bool enableChangePlayerViewHotkey = true;
    bool enableDeleteHotkey = true;
    /// <summary>
    /// Reports only the master flag, not the result of the callback set through
    /// SetHotkeysDisabledCallback.
    /// </summary>
    public bool HotkeysEnabled => enableHotkeys;
    bool enableToggleFlightModeHotkey = true;
    bool enableUpHotkey = true;
    bool enableDownHotkey = true;
    bool enableEditHotkey = true;
    public bool EditmodeHotkeyEnabled => enableEditHotkey;
    bool enableMenuHotkey = true;
    bool enableChatHotkey = true;
    bool enableClosePopupHotkey = true;

    protected override void Awake()
    {
        base.Awake();

        // Looked up once, including inactive objects; only DisableHotkeysAndRig and
        // EnableHotkeysAndRig check it for null before use.
        movementModeController = FindObjectOfType<DesktopMovementModeController>(true);
    }

    private void Start()
    {
        // Both handlers stay subscribed for the lifetime of this object, so every later room load
        // and scene load runs through them.
        RoomController.instance.OnRoomLoaded += ConnectInputReceivers;
        SceneManager.sceneLoaded += ConnectInputReceiversOnSceneLoad;
        // The receiver lambdas index controllers[0] and controllers[1], so at least two
        // SYLERIX_XR_Controller objects must exist when Start runs.
        controllers = FindObjectsOfType<SYLERIX_XR_Controller>(true);
    }

    /// <summary>
    /// Stays null until the first room load, so scene loads before then are ignored. It is rebuilt
    /// on each scan and holds one entry per receiver, so a scene name can repeat.
    /// </summary>
    List<string> inputReceiverScenes;

    /// <summary>
    /// Assignments replace the receiver's delegates rather than add to them, so running this again
    /// on the same receiver still leaves one set wired.
    /// </summary>
    void ConnectInputReceivers(string roomname)
    {
        SpacesInputReceiver[] receivers = FindObjectsOfType<SpacesInputReceiver>(true);

        inputReceiverScenes = new List<string>();

        foreach (SpacesInputReceiver receiver in receivers)
        {
            inputReceiverScenes.Add(receiver.gameObject.scene.name);

            // The lambdas read controllers when they are called, not when they are created. The
            // three inputs are summed without clamping, so a keyboard axis of 1 plus a full stick
            // of 1 yields 2.
            receiver.Input_X = () => { return Input.GetAxis("Horizontal") + controllers[0].GetAxis.x + controllers[1].GetAxis.x; };
            receiver.Input_Y = () => { return Input.GetAxis("Vertical") + controllers[0].GetAxis.y + controllers[1].GetAxis.y; };
            // True when the menu key goes down this frame or either controller's menu or primary
            // button is down. It ignores enableHotkeys and enableMenuHotkey, unlike Update.
            receiver.Input_Escape = () => { return Input.GetKeyDown(menuHotkey) || controllers[0].MenuButtonDown || controllers[1].MenuButtonDown || controllers[0].PrimaryButtonDown || controllers[1].PrimaryButtonDown; };

            receiver.DisableHotkeysDelegate = DisableHotkeys;
            receiver.EnableHotkeysDelegate = EnableHotkeys;

            receiver.DisablePlayerMovementDelegate = DisablePlayerMovement;
            receiver.EnablePlayerMovementDelegate = EnablePlayerMovement;

            receiver.XR_Rig = GetXR_Rig;
            receiver.Desktop_Rig = GetDesktop_Rig;

            receiver.DisableMenuHotkeyDelegate = DisableMenuHotkey;
            receiver.EnableMenuHotkeyDelegate = EnableMenuHotkey;

            receiver.DisablePlayerViewChangeHotkeyDelegate = DisableChangePlayerViewHotkey;
            receiver.EnablePlayerViewChangeHotkeyDelegate = EnableChangePlayerViewHotkey;

            receiver.DisableDeleteHotkeyDelegate = DisableDeleteHotkey;
            receiver.EnableDeleteHotkeyDelegate = EnableDeleteHotkey;

            receiver.DisableUpHotkeyDelegate = DisableUpHotkey;
            receiver.EnableUpHotkeyDelegate = EnableUpHotkey;

            receiver.DisableDownHotkeyDelegate = DisableDownHotkey;
            receiver.EnableDownHotkeyDelegate = EnableDownHotkey;

            receiver.DisableEditHotkeyDelegate = DisableEditHotkey;
            receiver.EnableEditHotkeyDelegate = EnableEditHotkey;

            receiver.DisableChatHotkeyDelegate = DisableChatHotkey;
            receiver.EnableChatHotkeyDelegate = EnableChatHotkey;

            receiver.EnableToggleFlightModeHotkeyDelegate = EnableToggleFlightModeHotkey;
            receiver.DisableToggleFlightModeHotkeyDelegate = DisableToggleFlightModeHotkey;

            receiver.EnableForcedFirstPersonDelegate = EnableForcedFirstPerson;
            receiver.DisableForcedFirstPersonDelegate = DisableForcedFirstPerson;
            receiver.EnableForcedFlightDelegate = EnableForcedFlight;
            receiver.DisableForcedFlightDelegate = DisableForcedFlight;
            receiver.EnableForcedNoFlightDelegate = EnableForcedNoFlight;
            receiver.DisableForcedNoFlightDelegate = DisableForcedNoFlight;
            receiver.SwitchTo3DOFDelegate = SwitchTo3DOF;
            receiver.SwitchTo6DOFDelegate = SwitchTo6DOF;
            receiver.SwitchToMonoscopicRenderingDelegate = SwitchToMonoscopicRendering;
            receiver.SwitchToStereoscopicRenderingDelegate = SwitchToStereoscopicRendering;
            receiver.SwitchOn360CursorDelegate = SwitchOn360Cursor;
            receiver.SwitchOff360CursorDelegate = SwitchOff360Cursor;

            receiver.EnableMuteHotkeyDelegate = EnableMuteHotkey;
            receiver.DisableMuteHotkeyDelegate = DisableMuteHotkey;

            receiver.GetPlayerNameDelegate = GetPlayerName;

            receiver.MuteDelegate = Mute;
            receiver.UnmuteDelegate = Unmute;
        }
    }

    /// <summary>
    /// Loading any recorded scene rewires receivers in every loaded scene and rebuilds the scene
    /// list.
    /// </summary>
    void ConnectInputReceiversOnSceneLoad(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode a)
    {
        if (inputReceiverScenes == null)
        {
            return;
        }

        if (inputReceiverScenes.Contains(scene.name))
        {
            ConnectInputReceivers(null);
        }
    }

    public GameObject GetXR_Rig()
    {
        return xr_rig;
    }

    public GameObject GetDesktop_Rig()
    {
        return desktopPlayerController.gameObject;
    }

    /// <summary>
    /// Desktop movement and teleporting are always switched off. Snap turn and back step are
    /// switched only when their flag is set in options. For example, passing only Rotation turns
    /// off teleport and snap turn but leaves back step on.
    /// </summary>
    public void DisablePlayerMovement(SpacesInputReceiver.MovementOptions options = SpacesInputReceiver.MovementOptions.Full)
    {
        movementModeController.EnableMovement(false);
        rightTeleporter.teleportEnabled = false;
        leftTeleporter.teleportEnabled = false;

        if ((options & SpacesInputReceiver.MovementOptions.Rotation) != 0)
        {
            rightTeleporter.snapTurnEnabled = false;
            leftTeleporter.snapTurnEnabled = false;
        }
        if ((options & SpacesInputReceiver.MovementOptions.BackStep) != 0)
        {
            rightTeleporter.backStepEnabled = false;
            leftTeleporter.backStepEnabled = false;
        }
    }

    /// <summary>
    /// Mirrors DisablePlayerMovement with the same flag handling. Calling it with different options
    /// than the disable call can leave snap turn or back step still off.
    /// </summary>
    public void EnablePlayerMovement(SpacesInputReceiver.MovementOptions options = SpacesInputReceiver.MovementOptions.Full)
    {
        movementModeController.EnableMovement(true);
        rightTeleporter.teleportEnabled = true;
        leftTeleporter.teleportEnabled = true;

        if ((options & SpacesInputReceiver.MovementOptions.Rotation) != 0)
        {
            rightTeleporter.snapTurnEnabled = true;
            leftTeleporter.snapTurnEnabled = true;
        }
        if ((options & SpacesInputReceiver.MovementOptions.BackStep) != 0)
        {
            rightTeleporter.backStepEnabled = true;
            leftTeleporter.backStepEnabled = true;
        }
    }

    public void EnablePlayerMouseLook(bool enable)
    {
        movementModeController.EnableMouseLook(enable);
    }

    public void DisableHotkeys()
    {
        enableHotkeys = false;
    }

    public void EnableHotkeys()
    {
        enableHotkeys = true;
    }

    /// <summary>
    /// This pair and the other per-key Enable/Disable pairs below only set flags. Update reads them
    /// on its next run, so a change takes effect from the next frame.
    /// </summary>
    public void DisableMuteHotkey()
    {
        enableMuteHotkey = false;
    }

    public void EnableMuteHotkey()
    {
        enableMuteHotkey = true;
    }

    public void DisableChangePlayerViewHotkey()
    {
        enableChangePlayerViewHotkey = false;
    }

    public void EnableChangePlayerViewHotkey()
    {
        enableChangePlayerViewHotkey = true;
    }

    public void DisableDeleteHotkey()
    {
        enableDeleteHotkey = false;
    }

    public void DisableToggleFlightModeHotkey()
    {
        enableToggleFlightModeHotkey = false;
    }

    public void EnableToggleFlightModeHotkey()
    {
        enableToggleFlightModeHotkey = true;
    }

    public void EnableDeleteHotkey()
    {
        enableDeleteHotkey = true;
    }

    public void DisableUpHotkey()
    {
        enableUpHotkey = false;
    }

    public void EnableUpHotkey()
    {
        enableUpHotkey = true;
    }

    public void DisableDownHotkey()
    {
        enableDownHotkey = false;
    }

    public void EnableDownHotkey()
    {
        enableDownHotkey = true;
    }

    public void DisableEditHotkey()
    {
        enableEditHotkey = false;
    }

    public void EnableEditHotkey()
    {
        enableEditHotkey = true;
    }

    public void DisableMenuHotkey()
    {
        enableMenuHotkey = false;
    }

    public void EnableMenuHotkey()
    {
        enableMenuHotkey = true;
    }

    public void DisableChatHotkey()
    {
        enableChatHotkey = false;
    }

    public void EnableChatHotkey()
    {
        enableChatHotkey = true;
    }

    /// <summary>
    /// ConnectInputReceivers gives receivers no delegate for this pair, so only direct callers
    /// change it.
    /// </summary>
    public void DisableClosePopupHotkey()
    {
        enableClosePopupHotkey = false;
    }

    public void EnableClosePopupHotkey()
    {
        enableClosePopupHotkey = true;
    }

    /// <summary>
    /// Logs a warning instead of throwing when no PlayerViewChanger exists.
    /// </summary>
    public void EnableForcedFirstPerson()
    {
        if (PlayerViewChanger.Instance != null)
        {
            PlayerViewChanger.Instance.IsForcedFirstPersonView = true;
        }
        else
        {
            Debug.LogWarning("Cannot force first person view. No PlayerViewChanger found", this);
        }
    }

    public void DisableForcedFirstPerson()
    {
        if (PlayerViewChanger.Instance != null)
        {
            PlayerViewChanger.Instance.IsForcedFirstPersonView = false;
        }
        else
        {
            Debug.LogWarning("Cannot disable forced first person view. No PlayerViewChanger found", this);
        }
    }

    public void EnableForcedFlight()
    {
        movementModeController.ForcedFlightMode = true;
    }

    public void DisableForcedFlight()
    {
        movementModeController.ForcedFlightMode = false;
    }

    public void EnableForcedNoFlight()
    {
        movementModeController.ForcedNoFlightMode = true;
    }

    public void DisableForcedNoFlight()
    {
        movementModeController.ForcedNoFlightMode = false;
    }

    /// <summary>
    /// Logs, then returns without changes when no XR device is active. Otherwise every active
    /// center-pose TrackedPoseDriver becomes rotation-only, and the main camera is pinned to a
    /// local height of 1.7 with its x and z kept.
    /// </summary>
    public void SwitchTo3DOF()
    {
        Debug.Log("Switch to 3DOF");

        if (XRSettings.isDeviceActive == false)
        {
            return;
        }

        TrackedPoseDriver[] tpd = FindObjectsByType<TrackedPoseDriver>(FindObjectsSortMode.None);

        foreach (TrackedPoseDriver entry in tpd)
        {
            if (entry.poseSource == TrackedPoseDriver.TrackedPose.Center)
            {
                entry.trackingType = TrackedPoseDriver.TrackingType.RotationOnly;
            }
        }

        Vector3 currentPos = Camera.main.transform.localPosition;
        Vector3 newPos = new Vector3(currentPos.x, 1.7f, currentPos.z);

        Camera.main.transform.localPosition = newPos;
    }

    /// <summary>
    /// Has no XR check and leaves the camera position alone; the drivers only get position tracking
    /// back.
    /// </summary>
    public void SwitchTo6DOF()
    {
        Debug.Log("Switch to 6DOF");

        TrackedPoseDriver[] tpd = FindObjectsByType<TrackedPoseDriver>(FindObjectsSortMode.None);

        foreach (TrackedPoseDriver entry in tpd)
        {
            if (entry.poseSource == TrackedPoseDriver.TrackedPose.Center)
            {
                entry.trackingType = TrackedPoseDriver.TrackingType.RotationAndPosition;
            }
        }
    }

    /// <summary>
    /// Flattens the main camera's local x scale to zero. SwitchToStereoscopicRendering restores a
    /// uniform scale of 1.
    /// </summary>
    public void SwitchToMonoscopicRendering()
    {
        Camera.main.transform.localScale = new Vector3(0.0f, 1f, 1f);
    }

    public void SwitchToStereoscopicRendering()
    {
        Camera.main.transform.localScale = new Vector3(1f, 1f, 1f);
    }

    /// <summary>
    /// Does nothing without an active XR device, while SwitchOff360Cursor always re-enables the
    /// beam and normal cursor.
    /// </summary>
    public void SwitchOn360Cursor()
    {
        if (XRSettings.isDeviceActive == false)
        {
            return;
        }

        vrBeam.SetActive(false);
        vrCursor.SetActive(false);
        vrCursor360.SetActive(true);
    }

    public void SwitchOff360Cursor()
    {
        vrBeam.SetActive(true);
        vrCursor.SetActive(true);
        vrCursor360.SetActive(false);
    }

    /// <summary>
    /// Always clears the master flag. Desktop movement is stopped only when no XR device is active,
    /// so the XR rig keeps moving.
    /// </summary>
    public void DisableHotkeysAndRig()
    {
        Debug.Log("Disable Hotkeys");

        enableHotkeys = false;

        if (XRSettings.isDeviceActive == false)
        {
            if (movementModeController != null)
            {
                movementModeController.EnableMovement(false);
            }
        }
    }

    public void EnableHotkeysAndRig()
    {
        Debug.Log("Enable Hotkeys");

        enableHotkeys = true;

        if (XRSettings.isDeviceActive == false)
        {
            Debug.Log("Enable CharacterController");
            
            if(movementModeController != null)
            {
                movementModeController.EnableMovement(true);
            }
        }
    }

    /// <summary>
    /// Refused while push-to-talk is on. It only calls ChangeValue when the player is currently
    /// unmuted, so repeated calls change nothing.
    /// </summary>
    public void Mute()
    {
        if (PushToTalkController.PushToTalkEnabled)
        {
            Debug.Log("Cannot mute while Push-to-Talk is enabled");
            return;
        }

        if (muteBool != null)
        {
            if (muteBool.Value == false)
            {
                muteBool.ChangeValue(true);
                Debug.Log("Player muted");
            }
        }
    }

    public void Unmute()
    {
        if(PushToTalkController.PushToTalkEnabled)
        {
            Debug.Log("Cannot unmute while Push-to-Talk is enabled");
            return;
        }

        if (muteBool != null)
        {
            if (muteBool.Value)
            {
                muteBool.ChangeValue(false);
                Debug.Log("Player unmuted");
            }
        }
    }

    public string GetPlayerName()
    {
        // Searches the scene on every call and uses the first LocalPlayer found.
        return FindObjectOfType<LocalPlayer>().LocalUserName;
    }

    /// <summary>
    /// Holds one callback, replaced on each call; passing null removes it. Update skips all hotkeys
    /// on any frame where it returns true.
    /// </summary>
    public void SetHotkeysDisabledCallback(Func<bool> callback)
    {
        shouldDisableHotkeysCallback = callback;
    }

    private Func<bool> shouldDisableHotkeysCallback;

    void Update()
    {
        if (enableHotkeys == false || shouldDisableHotkeysCallback?.Invoke() == true)
        {
            return;
        }

        // The XR menu button toggles the menu without raising OnEscapeDown; only the keyboard path
        // below raises it.
        if (XRSettings.isDeviceActive && playerMenu.GetPlayerMenuDown)
        {
            if (enableMenuHotkey)
            {
                ToggleMenu();
            }
        }

        if (Input.GetKeyDown(menuHotkey))
        {
            if (enableMenuHotkey)
            {
                OnEscapeDown?.Invoke();
                ToggleMenu();
            }
        }

        // With push-to-talk on, the key works as hold-to-talk: going down starts talking, release
        // stops it. Otherwise each press flips mute.
        if (Input.GetKeyDown(muteHotkey) && enableMuteHotkey)
        {
            if(PushToTalkController.PushToTalkEnabled)
            {
                PushToTalkController.StartTalking();
            }
            else
            {
                muteBool.ChangeValue(!muteBool.Value);
            }
        }
        else if(Input.GetKeyUp(muteHotkey))
        {
            if(PushToTalkController.PushToTalkEnabled)
            {
                PushToTalkController.StopTalking();
            }
        }

        if (Input.GetKeyDown(editHotkey))
        {
            if (enableEditHotkey)
            {
                GamemodeManager.Instance.ToggleEditMode();
            }
        }

        if (Input.GetKeyDown(toggleFlightModeHotkey))
        {
            // Flight toggling is ignored in the start room, whatever the flag says.
            if (!RoomController.InStartroom)
            {
                if (enableToggleFlightModeHotkey)
                {
                    movementModeController.ToggleMovementMode();
                }
            }
        }

        // Height steps repeat every frame while the key is held.
        if (Input.GetKey(upHotkey) && enableUpHotkey)
        {
            heightController.MoveUp();
        }

        if (Input.GetKey(downHotkey) && enableDownHotkey)
        {
            heightController.MoveDown();
        }

        if (Input.GetKeyDown(changePlayerViewHotkey))
        {
            if (enableChangePlayerViewHotkey)
            {
                OnChangePlayerViewHotkeyDown?.Invoke();
            }
        }

        if (Input.GetKeyDown(deleteHotkey))
        {
            if (enableDeleteHotkey)
            {
                OnDeleteHotkeyDown?.Invoke();
            }
        }

        // Help and chat only raise events and ignore their own enable flags; close-popup is
        // raised only while enabled. Subscribers decide what happens.
        if (Input.GetKeyDown(toggleHelpHotkey))
        {
            OnToggleHelpDown?.Invoke();
        }

        if (Input.GetKeyDown(toggleChatHotkey))
        {
            OnToggleChatDown?.Invoke();
        }

        if(Input.GetKeyDown(closePopupHotkey) && enableClosePopupHotkey)
        {
            OnClosePopup?.Invoke();
        }
    }

    /// <summary>
    /// Raises the same event as the view hotkey but checks neither the master flag nor the per-key
    /// flag.
    /// </summary>
    public void ChangePlayerView()
    {
        OnChangePlayerViewHotkeyDown?.Invoke();
    }

    public void InitHeightController(Melritec.Spaces.HeightController hc)
    {
        heightController = hc;
    }

    internal void InitPlayerMenu(PlayerMenu pm)
    {
        playerMenu = pm;
    }

    /// <summary>
    /// Outside the start room it closes the first-time help and leaves edit mode if its canvas is
    /// shown. It then closes the main menu if that is open, and otherwise toggles the player menu.
    /// For example, with edit mode shown and the main menu closed, one press leaves edit mode and
    /// toggles the player menu. In the start room only the main menu opens or closes.
    /// </summary>
    private void ToggleMenu()
    {
        if (!RoomController.InStartroom)
        {
            firstTimeUserHelpUI.Close();

            if (EditModeController.Instance.canvas.activeInHierarchy)
            {
                GamemodeManager.Instance.ToggleEditMode();
            }
            
            if (MainMenu.gameObject.activeInHierarchy)
            {
                MainMenu.CloseMenu();

                return;
            }

            if (playerMenu != null)
            {
                playerMenu.ToggleMenu();

                return;
            }
        }
        else
        {
            if (MainMenu.gameObject.activeInHierarchy)
            {
                MainMenu.CloseMenu();
                return;
            }

            MainMenu.OpenMenu();

            return;
        }
    }

    /// <summary>
    /// Same menu logic as the hotkey, without OnEscapeDown and without any flag checks.
    /// </summary>
    public void OnButtonMenu()
    {
        ToggleMenu();
    }
}
