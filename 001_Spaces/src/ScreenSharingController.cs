/*
 * Manages one screen-sharing setup: a receiver, plus a recorder instantiated from a prefab
 * together with its emitter menu when sharing starts. Without a NetworkObject on the same
 * GameObject the screen counts as fixed. With one, the client holding state authority starts
 * sharing in Start, and DestroySetup later waits for authority and despawns it. Starting and
 * cancelling swap which of recorder and receiver is active. OnDestroy, CancelScreenShare and
 * DestroySetup finalize the window-capture library while recorderEnabled is true.
 */
using UnityEngine;
using UnityEngine.UI;
using Fusion;
using Fusion.XR.Shared;
using Melritec.Spaces;
using Spaces.Common;

public class ScreenSharingController : MonoBehaviour
{
    public bool isFixedScreenSharingScreen {
        get
        {
            return networkObject == null;
        }
    }

    NetworkObject networkObject;
    [SerializeField] private SpacesEmitterMenu EmitterMenu;
    GameObject Recorder;
    [SerializeField] GameObject Receiver;

    public Melritec.Spaces.ConfirmDialog confirmDialog;
    public GameObject infoText;
    public Button startButton;
    private bool recorderEnabled;

    [Space]
    [SerializeField] GameObject RecorderPrefab;

    private void Awake()
    {
        networkObject = GetComponent<NetworkObject>();
        recorderEnabled = true;
    }

    private void Start()
    {
        if (confirmDialog == null)
        {
            confirmDialog = GetComponentInChildren<Melritec.Spaces.ConfirmDialog>(true);
        }
        if (Recorder)
        {
            Recorder.SetActive(false);
        }
        EmitterMenu.gameObject.SetActive(false);

        // Only the client that holds state authority starts sharing on its own.
        if (!isFixedScreenSharingScreen && networkObject.StateAuthority == networkObject.Runner.LocalPlayer)
        {
            InitScreenShare();
        }

        if (!isFixedScreenSharingScreen)
        {
            // infoText is visible only when recorderEnabled is false.
            infoText.SetActive(!recorderEnabled);
        }
        else
        {
            infoText.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (startButton)
        {
            startButton.onClick.RemoveListener(InitScreenShare);
        }
        if (recorderEnabled)
        {
            uWindowCapture.Lib.Finalize();
        }
    }

    /// <summary>
    /// Denies sharing only when a customization setting exists, disallows participants, and the
    /// local user's event user is a participant. Any missing lookup leaves sharing allowed.
    /// </summary>
    public static bool CheckSharingPermission()
    {
        Spaces.CustomizationSetting customizationSetting = Singleton<Spaces.CustomizationLoader>.Instance == null ? null : Singleton<Spaces.CustomizationLoader>.Instance.customizationSetting;
        Spaces.LocalPlayer localPlayer = Singleton<Spaces.LocalPlayer>.Instance;
        Melritec.Spaces.Platform.SpacesPlatformClient.EventUser eventUser = localPlayer == null ? null : localPlayer.LocalAppUser?.event_user;
        // no screensharing for participants!
        if (customizationSetting != null && !customizationSetting.allowScreensharingForParticipants && eventUser != null && eventUser.IsParticipant)
        {
            return false;
        }
        return true;
    }

    public void InitScreenShare()
    {
        Debug.Log("InitScreenShare");
        if (!CheckSharingPermission())
        {
            Debug.LogError("No permission for screensharing.");

            Spaces.Common.InfoPopup info = FindObjectOfType<Spaces.Common.InfoPopup>();
            if (info != null) info.ShowText("permission denied", 2);
            return;
        }

        //Check if recorder already exists for some reason
        if (Recorder != null)
        {
            // An existing recorder is not recreated; the emitter menu toggles the connection for
            // that recorder's current desktop index.
            EmitterMenu.ToggleDesktopConnection(Recorder.GetComponentInChildren<Photon.Voice.Unity.uWindowCaptureRecorder>().DesktopIndex);
        }
        else
        {
            // The new recorder is placed at world origin and parented to this object.
            Recorder = Instantiate(RecorderPrefab, Vector3.zero, Quaternion.identity, transform);
        }

        EmitterMenu.gameObject.SetActive(true);
        Recorder.SetActive(true);
        Receiver.SetActive(false);
    }

    /// <summary>
    /// Reverses InitScreenShare: destroys the recorder, hides the emitter menu and shows the
    /// receiver again.
    /// </summary>
    public void CancelScreenShare()
    {
        Debug.Log("CancelScreenShare");
        if (Recorder) Destroy(Recorder);
        EmitterMenu.gameObject.SetActive(false);
        Receiver.SetActive(true);
        if (recorderEnabled)
        {
            uWindowCapture.Lib.Finalize();
        }
    }

    public void OnDeleteButton()
    {
        if (confirmDialog != null)
        {
            // DestroySetup is passed to the dialog as a callback, so deletion happens only through
            // the dialog.
            confirmDialog.OpenObjectConfirmDialog("Bildschirmübertragung wirklich löschen?", "Nein", "Ja", DestroySetup, null, false, " ", false);
        }
    }

    /// <summary>
    /// async void, so callers cannot await it. Fixed screens are never despawned. Focus is turned
    /// off first. After waiting for state authority, with an argument of 8, only a client that then
    /// holds authority despawns the object, while the capture library is finalized either way.
    /// </summary>
    public async void DestroySetup()
    {
        if (isFixedScreenSharingScreen) return;

        Melritec.Spaces.ScreenSharingFocusManager screenShareFocusManager = GetComponentInChildren<Melritec.Spaces.ScreenSharingFocusManager>(true);
        if (screenShareFocusManager != null && screenShareFocusManager.isFocusActive)
        {
            screenShareFocusManager.focusManager.DisableFocus();
        }

        await networkObject.WaitForStateAuthority(8f);
        if (networkObject != null && networkObject.HasStateAuthority)
        {
            networkObject.Runner.Despawn(networkObject);
        }
        if (recorderEnabled)
        {
            uWindowCapture.Lib.Finalize();
        }
    }
}
