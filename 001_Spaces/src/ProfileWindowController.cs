using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Spaces;
using ReadyPlayerMe.Core;
using Spaces.Common;
using Melritec.Spaces;
using Melritec.Spaces.Platform;
using Cysharp.Threading.Tasks;
using HoloToolkit.Unity;
using UnityEngine.Localization;

/// <summary>
/// Handles user data, switching organisation and source of avatar (built-in/custom).
/// Built-in avatars are selected using the corresponding tab of avatar selection background, while
/// custom Configuration must be downloaded from the Ready Player Me website.
/// </summary>
public class ProfileWindowController : MonoBehaviour
{
    [SerializeField] Transform previewAvatarHolder;
    [SerializeField] GameObject previewLoadingCircle;
    [SerializeField] RuntimeAnimatorController preview_F_AnimControl;
    [SerializeField] RuntimeAnimatorController preview_M_AnimControl;

    [Header("BuiltIn Avatar Selection")]
    [SerializeField] GameObject builtInAvatarWindow;
    BuiltInAvatarSelection builtInSelectionController;
    [SerializeField] Button builtInAvatarTabButton;

    [Header("Custom Avatar Selection")]
    [SerializeField] TMP_Text displayLoadedCustomID;
    [SerializeField] TMP_Text codeFeedback;
    [SerializeField] Button loadCustomAvatarButton;
    RPM_AvatarLoader avatarLoader = new RPM_AvatarLoader();
    [SerializeField] GameObject loadingCircle;

    [Space]
    [SerializeField] GameObject customPage;
    [SerializeField] Button customAvatarTabButton;

    [Space]
    [SerializeField] TextMeshProUGUI userNameText;
    [SerializeField] TextMeshProUGUI userEmailText;
    [SerializeField] TMP_InputField userHeightInput;
    [SerializeField] Button heightCallibrationButton;

    GameObject currentlyPreviewedAvatar;
    string currentPreviewAvatarID;
    Vector3 defaultPopupOffset;

    [Header("Organization")]
    [SerializeField] TextMeshProUGUI organizationText;
	public Button switchOrgButton;
    public ConfirmDialog confirmDialog;

    [Header("Localization")]
    [SerializeField] LocalizedString cancelBtn;
    [SerializeField] LocalizedString saveBtn;
    [SerializeField] LocalizedString dialogTitle;
    [SerializeField] LocalizedString enterCode;

    void Awake()
    {
        builtInSelectionController = builtInAvatarWindow.GetComponent<BuiltInAvatarSelection>();
    }

    private void OnEnable() {
        Debug.Log("ProfileWindowController enabled (Avatar)");
        // The first refresh happens in Start, so OnEnable only refreshes after setup is done. This
        // keeps the UI current when the window is reopened.
        if(isSetup && LocalPlayer.HasLoggedIn) {
            UpdateProfileWindow();
        }
        if(!LocalPlayer.HasLoggedIn) {
            Debug.Log("Player has NOT logged in...?!");
        }
    }

    bool isSetup = false;
    /// <summary>
    /// Set up listeners and fill all selections needed to display profile page.
    /// </summary>
    void Start()
    {
        builtInSelectionController.SetupBuiltInAvatarPages(AvatarController.BuiltInAvatars, OnBuiltInAvatarSelected);

        // The starting tab follows the current avatar: custom page for a non-built-in ID, built-in
        // page otherwise.
        SetAvatarSelectionWindow(!AvatarController.IsBuiltInAvatar(LocalPlayer.Instance.LocalAvatarIdentifier));

        UpdateDisplayedName(null);
        UpdateDisplayedEmailAndOrg();
        UpdateBodyHeight();

        builtInAvatarTabButton.onClick.AddListener(() =>
        {
            this.SetAvatarSelectionWindow(false);
        });
        customAvatarTabButton.onClick.AddListener(() =>
        {
            this.SetAvatarSelectionWindow(true);
        });
        userHeightInput.onSelect.AddListener((a) =>
        {
            StartSetHeight();
        });
        switchOrgButton.onClick.AddListener(StartSwitchOrganization);
        heightCallibrationButton.onClick.AddListener(CalibrateAvatarHeight);
        // Subscribed in Start and removed in OnDestroy, not in OnEnable/OnDisable, so a hidden
        // window still tracks name and avatar changes.
        LocalPlayer.OnLocalDisplayNameChanged += UpdateDisplayedName;
        LocalPlayer.OnLocalAvatarIDChanged += UpdateProfileWindow;

        if(LocalPlayer.HasLoggedIn) {
            UpdateProfileWindow();
            UpdateDisplayedName("Tigerente");
        }
        else {
            Debug.Log("Player has NOT logged in...?!");
        }

        isSetup = true;
    }

    private void OnDisable() {
        // A zero offset means calibration never ran in this session. Otherwise the popup's
        // original body-lock offset is restored, covering the case where the window closes
        // mid-calibration and the coroutine stops before its own reset.
        if(defaultPopupOffset != Vector3.zero) {
            Debug.Log("Resetting popup offset: " + defaultPopupOffset);
            var popup = FindObjectOfType<InfoPopup>();
            if(popup != null) {
                popup.GetComponent<SolverBodyLock>().offset = defaultPopupOffset;
            }
        }
    }

    void OnDestroy()
    {
        // cancels loading of potential asynchronosly loaded avatar objects to prevent leak when leaving scene while loading.
        avatarLoader.cancelTokenSource.Cancel();

        LocalPlayer.OnLocalDisplayNameChanged -= UpdateDisplayedName;
        LocalPlayer.OnLocalAvatarIDChanged -= UpdateProfileWindow;
    }

    /// <summary>
    /// Method signature suitable to assign directly to LocalPlayer.OnLocalAvatarIDChanged
    /// </summary>
    /// <param name="devnull">unused parameter to ensure compatible method signature</param>
    void UpdateProfileWindow(string devnull)
    {
        UpdateProfileWindow();
    }

    /// <summary>
    /// Reflect the current state of user data in ui elements of profile page.
    /// Load the currently used aatar for preview.
    /// </summary>
    void UpdateProfileWindow()
    {
        Debug.Log("UpdateProfileWindow");
        SetFeedbackMessage(FeedbackState.CLEAR);

        heightCallibrationButton.gameObject.SetActive(SpacesRigManager.Instance.CurrentRigType == SpacesPlayerRigType.VR);

        // Guest user can change name
        if (LocalPlayer.IsGuest && userNameText.text == " (Gast)") {
            StartEditName(false);
        }

        // disable changing of avatar for user if custom loading is blocked
        if (LocalPlayer.IsGuest) {
            customAvatarTabButton.interactable = false;
            TextMeshProUGUI tab_text = customAvatarTabButton.GetComponentInChildren<TextMeshProUGUI>();
            tab_text.color = new Color(0.8f,0.8f,0.8f,1f);
            tab_text.text = "READY PLAYER ME (als Gast nicht verfügbar)";
        }
        else {
            TextMeshProUGUI tab_text = customAvatarTabButton.GetComponentInChildren<TextMeshProUGUI>();
            tab_text.color = new Color(1f,1f,1f,1f);
            tab_text.text = "READY PLAYER ME";
        }

        // disable organisation switching for guest and user without organisation.
        if (LocalPlayer.IsGuest) {
            switchOrgButton.gameObject.SetActive(false);
        }
        else {
            SpacesPlatformClient.AppUser user = LocalPlayer.Instance.LocalAppUser;

            // Switching is offered only when the user belongs to at least one organisation.
            if (user != null && user.member_organizations != null && user.member_organizations.Length > 0) {
                switchOrgButton.gameObject.SetActive(true);
            } else {
                switchOrgButton.gameObject.SetActive (false);
            }
        }

        // load the currently displayed ids and stuff
        displayLoadedCustomID.text = enterCode.GetLocalizedString();
        displayLoadedCustomID.text = PlayerPrefs.GetString("CustomAvatarID", "");

        // A logged-in user with no avatar gets a random built-in one. Setting it raises
        // OnLocalAvatarIDChanged, which re-enters UpdateProfileWindow with a non-empty ID and
        // loads the preview there.
        if (string.IsNullOrEmpty(LocalPlayer.Instance.LocalAvatarIdentifier) && LocalPlayer.HasLoggedIn) {
            // if no avatar at all is selected, we pick a random avatar from our resources
            Debug.Log("Selecting random built in avatar.");
            OnBuiltInAvatarSelected (AvatarController.RandomBuiltinAvatarID());
        } else {
            // detect if this is a custom avatar or built in avatar and dispplay it accordingly
            if (!AvatarController.IsBuiltInAvatar(LocalPlayer.Instance.LocalAvatarIdentifier) && !LocalPlayer.IsGuest) {
                Debug.Log("This is a Custom Avatar! ID: " + LocalPlayer.Instance.LocalAvatarIdentifier);
                displayLoadedCustomID.text = LocalPlayer.Instance.LocalAvatarIdentifier;
				SetAvatarSelectionWindow (true);
            } else {
                Debug.Log("This is a Built-in Avatar! ID: " + LocalPlayer.Instance.LocalAvatarIdentifier);
				SetAvatarSelectionWindow (false);
            }

            LoadSelectedAvatar(LocalPlayer.Instance.LocalAvatarIdentifier);
        }

        UpdateDisplayedName(null);
        UpdateDisplayedEmailAndOrg();
    }

    /// <summary>
    /// Set the active state of custom avatar ui versus built in avatar selection ui.
    /// </summary>
    /// <param name="custom">true: display custom ui elements; false: display builtin avatar ui elements</param>
    public void SetAvatarSelectionWindow(bool custom)
    {
        builtInAvatarWindow.SetActive(!custom);
        builtInAvatarTabButton.interactable = custom;
        customPage.SetActive(custom);
        customAvatarTabButton.interactable = !custom;
   
    }

    /// <summary>
    /// Checks if avatar is one of the built in avatars; if not it tries to
    /// download the avatar from ready player me and instantiate it.
    /// </summary>
    /// <param name="avatarID">identifier of the avatar to load (with or without ".glb" file extension)</param>
    void LoadSelectedAvatar(string avatarID)
    {
        if(string.IsNullOrEmpty(avatarID)) {
            Debug.LogWarning("AvatarID not set", this);
            return;
        }

        // Skips reloading when the preview already shows this ID, e.g. when UpdateProfileWindow
        // runs again on OnEnable or after an avatar-ID change event.
        if(avatarID == currentPreviewAvatarID) {
            Debug.Log("Avatar already loaded.");
            return;
        }

        previewLoadingCircle.SetActive(true);
        if (AvatarController.IsBuiltInAvatar(avatarID)) {
            Debug.Log("Selecting Build in Avatar");
            SelectBuiltInAvatar(avatarID);
        } else {
            Debug.Log("AvatarID not found in built in avatars, trying to load custom avatar.");
            DownloadCustomAvatar(avatarID);
        }
    }

    /// <summary>
    /// Overloaded function which has a compatible signature to attach directly to listener of on change events.
    /// </summary>
    /// <param name="name">unused parameter to allow use of this function with onDisplayNameChange listener.</param>
    void UpdateDisplayedName(string name)
    {
        this.userNameText.text = LocalPlayer.GetLocalPlayerName(true);
    }

    void UpdateDisplayedEmailAndOrg()
    {
        // Update email UI
        if (LocalPlayer.IsGuest) {
            this.userEmailText.text = "- Gast - nicht registriert -";
        } else {
            this.userEmailText.text = LocalPlayer.LocalUserEmail;
        }

        // Update organization ui
        this.organizationText.text = "Organisation: " + LocalPlayer.GetOrgName();
    }

    void UpdateBodyHeight()
    {
        this.userHeightInput.text = LocalPlayer.LocalUserBodyHeight.ToString("F2");
    }

    /// <summary>
    /// Isolates the avatar identifier from the selection and assigns it to the local player.
    /// </summary>
    /// <param name="newAvatarID">The avatar identifier in gltf or glb format</param>
    void OnBuiltInAvatarSelected (string newAvatarID)
	{
        string avatarID = RPM_AvatarLoader.IsolateAvatarID(newAvatarID);
        if(string.IsNullOrEmpty(avatarID)) {
            Debug.LogError("Avatar ID could not be isolated from: \nID: " + newAvatarID);
            return;
        }
        Debug.Log("Setting selected AvatarID to " + avatarID);

        if(LocalPlayer.Instance != null) {
		    // now set the player avatar ID
		    LocalPlayer.Instance.SetLocalAvatarIdentifier (avatarID);
        }
	}

    /// <summary>
    /// Loads the built in avatar as preview avatar and also sets the local player avatar to the
    /// selected avatar.
    /// </summary>
    /// <param name="avatarID">identifier of targeted avatar</param>
    async void SelectBuiltInAvatar (string avatarID)
    {
        Debug.Log("SelectBuiltInAvatar: "+avatarID);
		if (avatarID == null || avatarID == "")
			return;

        previewLoadingCircle.SetActive(true);

        builtInSelectionController.SelectBuiltInAvatar(avatarID);

        // Outside the start room the loader may still be busy with another scene's avatar, so this
        // polls every 100 ms on the Update loop until RPM_AvatarLoader.isBusy is false before
        // requesting the preview.
        if(!RoomController.InStartroom) {
            // avoid collison of loading streaming assets on persistent scene with
            // loading of avatar at preview point on current scene.
                do {
                await UniTask.Delay(100, 
                    ignoreTimeScale: false, 
                    PlayerLoopTiming.Update);
            } while(RPM_AvatarLoader.isBusy);
        }
        
        CompletionEventArgs args = await avatarLoader.GetAvatar (avatarID, Lod.Medium, TextureAtlas.Medium);

        // The ID is recorded only after the load finishes, so a second request for the same ID
        // during loading is not caught by the duplicate check in LoadSelectedAvatar.
        currentPreviewAvatarID = avatarID;

        PreviewAvatar(args);
        
    }

    /// <summary>
    /// Performs avatar-type dependant assignements; sets the output of the avatar loader as preview avatar
    /// and sets the preview avatar to the preview position
    /// </summary>
    void PreviewAvatar(CompletionEventArgs args)
    {
        if (args == null || args.Avatar == null) {
            Debug.LogWarning("Can't preview empty avatar.");
            return;
        }
        // stop loading circle
        if (previewLoadingCircle != null)
        {
            previewLoadingCircle.SetActive (false);
        }

        //destroy current avatar if there is one
        if (currentlyPreviewedAvatar != null){
            Destroy (currentlyPreviewedAvatar);
        }

        //the new avatar becomes the current one
        currentlyPreviewedAvatar = args.Avatar;

        //destroy "Content" of preview prefab/all that is not the avatar

        if(previewAvatarHolder != null && previewAvatarHolder.childCount > 0) {
            foreach (Transform child in previewAvatarHolder) {
                Destroy(child.gameObject);
            }
        }

        //set it before we proceed, will parent under previewAvatarHolder
        currentlyPreviewedAvatar.transform.SetParent(previewAvatarHolder, false);

        if (args.Metadata.BodyType == BodyType.HalfBody)
        {            
            //Stop avatar from playing automatically to allow animations again in preview. UGLY HACK!
            Animation animation = args.Avatar.GetComponent<Animation>();
            if(animation)
            {
                animation.playAutomatically = false;
                animation.Stop(); //stop just in case
            }

            //to keep the look of halfbody avatars, we need to hide their hands...
            OVRExtensions.FindChildRecursive(currentlyPreviewedAvatar.transform, "RightHand").localScale = Vector3.zero;
            OVRExtensions.FindChildRecursive(currentlyPreviewedAvatar.transform, "LeftHand").localScale = Vector3.zero;
        }
        else if (args.Metadata.BodyType == BodyType.FullBody)
        {
            // Full-body avatars are lifted 0.32 and scaled to 0.3 to fit the preview point. The
            // animator controller is chosen by outfit gender, with feminine as the fallback for
            // any non-masculine value.
            currentlyPreviewedAvatar.transform.localPosition = new Vector3(0f, 0.32f, 0f);
            currentlyPreviewedAvatar.transform.localScale = Vector3.one * 0.3f;
            Animator animator = currentlyPreviewedAvatar.GetComponent<Animator>();
            animator.runtimeAnimatorController =
                args.Metadata.OutfitGender == OutfitGender.Masculine
                    ? this.preview_M_AnimControl
                    : this.preview_F_AnimControl;
        }

    }

    /// <summary>
    /// Starts the editing of player name by displaying an input dialog. Chosen input is
    /// assigned to the local player object.
    /// </summary>
    public void StartEditName() {
        StartEditName(true);
    }

    public void StartEditName(bool allowCancel = true)
    {
        
        ModalInputDialog dialog = FindObjectOfType<ModalInputDialog>();
        dialog.OpenInputDialog("Name...",
            delegate (string name) {
                // set the player's custom name
                LocalPlayer.Instance.SetLocalPlayerName(string.IsNullOrEmpty(name) ? "anonymous" : name);
            },
            null, LocalPlayer.GetLocalPlayerName(false), allowCancel);
    }

    /// <summary>
    /// Start switching the organization; this also reloads the startroom when it's done switching organizations.
    /// </summary>
    void StartSwitchOrganization()
    {
        string[] options = LocalPlayer.Instance.LocalAppUser.member_organizations;
        // IndexOf returns -1 if the current org is not in the list; that value is passed on to the
        // dialog as the preselection.
        int currentIndex = Array.IndexOf(options, LocalPlayer.Instance.LocalAppUser.org_name);
        
        confirmDialog.OpenDropdownDialog(
            "This is not displayed",
            cancelBtn.GetLocalizedString(),
            saveBtn.GetLocalizedString(),
            ConfirmSwitchOrg,
            null,
            options,
            currentIndex,
            true,
            dialogTitle.GetLocalizedString());
    }

    /// <summary>
    /// Method signature suitable for direct attachment to dropdown picker events.
    /// </summary>
    /// <param name="selected">index of selected option</param>
    void ConfirmSwitchOrg(int selected)
	{
        Debug.Log("Confirm Switch Org to option: " + selected + " (" + LocalPlayer.Instance.LocalAppUser.member_organizations[selected] + ")");
		// option selected now switch
        string org_name = LocalPlayer.Instance.LocalAppUser.member_organizations[selected];
        // only switch if user has selected another org
        if (org_name != LocalPlayer.Instance.LocalAppUser.org_name) {
            Debug.Log("Switching Organisation!");
            SpacesPlatformClient.instance.SwitchOrganization(
                delegate (SpacesPlatformClient.ApiMessage msg) {
                    LocalPlayer.Instance.FetchAppUpserFromBackend();
                    // go to start room afterwards to accomodate switching in paired scenes
                    RoomController.instance.GotoStartroom(false);
                },
                null, org_name);
        }
	}

    /// <summary>
    /// Set player prefs for avatar height and update adjusted ui element.
    /// </summary>
    /// <param name="heightString"></param>
    public void SetAvatarHeight(string heightString)
    {
        // ensure value isn't trampelt with invalid data
        float value;
        // A failed parse leaves value at 0, and 0 is ignored, so invalid input keeps the stored
        // height. Negative values still pass.
        float.TryParse(heightString, out value);
        // Exact comparison with 0 is fine here because TryParse yields exactly 0 on failure.
        if (value != 0) {
            LocalPlayer.LocalUserBodyHeight = value;
            UpdateBodyHeight();
        }
        
    }

    /// <summary>
    /// Display an input dialog for setting avatar height.
    /// </summary>
    public void StartSetHeight()
    {
        ModalInputDialog dialog = FindObjectOfType<ModalInputDialog>();
        dialog.OpenInputDialog("Größe...", SetAvatarHeight,
            null, LocalPlayer.LocalUserBodyHeight != 0 ? LocalPlayer.LocalUserBodyHeight.ToString("F2") : null, allowCancel: true);
    }

    /// <summary>
    /// Initiate coroutine avatar height triggering coroutine.
    /// </summary>
    public void CalibrateAvatarHeight()
    {
        StartCoroutine(HeightCalibrationRoutine());
    }

    /// <summary>
    /// Display a notification popup encouraging the user to look straight forward.
    /// Measure the y height of the main camera after 6 seconds passed and reset the popup position afterwards.
    /// </summary>
    /// <returns></returns>
    public IEnumerator HeightCalibrationRoutine()
    {

        InfoPopup popup = FindObjectOfType<InfoPopup>();
        SolverBodyLock solver = popup.GetComponent<SolverBodyLock>();

        defaultPopupOffset = solver.offset;
        // The popup is moved to 0.8 in front of the user so it can be read while looking straight
        // ahead during measurement.
        solver.offset = new Vector3(0,0,0.8f);

        popup.ShowText("Bitte schauen Sie geradeaus.",3);

        yield return new WaitForSeconds(3);

        popup.ShowText("Kalibrierung erfolgt in 3", 1);

        yield return new WaitForSeconds(1);

        popup.ShowText("Kalibrierung erfolgt in 2", 1);

        yield return new WaitForSeconds(1);

        popup.ShowText("Kalibrierung erfolgt in 1", 1);

        // Waiting 0.95 s instead of 1 s takes the sample just before the last countdown text
        // expires, after 5.95 s in total.
        yield return new WaitForSeconds(0.95f);

        // The camera's local y in the rig is taken as the body height, e.g. 1.72 when the headset
        // sits 1.72 above the rig origin.
        LocalPlayer.LocalUserBodyHeight = Camera.main.transform.localPosition.y;
        UpdateBodyHeight();
        // The avatar is rescaled right away so it matches the new height without reloading.
        // Outside a session (the start room played alone) no player object is spawned.
        if (SpacesPlayer.LocalPlayer != null) SpacesPlayer.LocalPlayer.GetComponentInChildren<RPM_AvatarToPlayerRig>().RescaleAvatar();

        solver.offset = defaultPopupOffset;
        
    }

    //////// Button pressed events for custom avatars

    public void StartInputCustomAvatarID()
    {
        ModalInputDialog dialog = FindObjectOfType<ModalInputDialog>();
        dialog.OpenInputDialog("Code...", SetCustomID, null, null, allowCancel: true);
    }

    public void LoadCustomIDFromCache()
    {
        string clipboard = GUIUtility.systemCopyBuffer;

        SetCustomID(clipboard);
    }

    private void SetCustomID(string customID)
    {
        // write the value to the custom id display
        displayLoadedCustomID.text = customID;
        // save the entered ID in playerPrefs for convenience
        PlayerPrefs.SetString("CustomAvatarID", customID);

        // Set feedback message state
        if (string.IsNullOrEmpty(RPM_AvatarLoader.IsolateAvatarID(customID))) {
            Debug.LogWarning("Avatar ID entspricht nicht den Code Pattern. Bitte Code und Pattern ueberpruefen:\n" + customID);
            SetFeedbackMessage(FeedbackState.CODE_ERROR);
            loadCustomAvatarButton.interactable = false;
        } else {
            SetFeedbackMessage(FeedbackState.CODE_SUCCESS);
            loadCustomAvatarButton.interactable = true;
        }
    }

    private void ResetCustomAvatarID_Text()
    {
        displayLoadedCustomID.text = "";
    }

    // setup as a Button.OnclickListener
    public void LoadCustomAvatar()
    {
        // load the desired avatar from ID
        string displayedString = displayLoadedCustomID.text;

        string avatarID = RPM_AvatarLoader.IsolateAvatarID(displayedString);
        if(string.IsNullOrEmpty(avatarID)) {
            Debug.LogError("Eligible Avatar ID could not be isolated from: \nID: " + displayedString);
            return;
        }
        Debug.Log("RPM: Setting selected AvatarID to " + avatarID);

        // the player avatar ID is set once the download has passed its checks
        DownloadCustomAvatar(avatarID);
    }

    /// <summary>
    /// Async void like SelectBuiltInAvatar; unlike it, there is no busy wait, so this request goes
    /// straight to the loader.
    /// </summary>
    async void DownloadCustomAvatar(string avatarID)
    {
        previewLoadingCircle.SetActive(true);
        SetFeedbackMessage(FeedbackState.LOADING);

        CompletionEventArgs args = await avatarLoader.GetAvatar(avatarID, Lod.Medium, TextureAtlas.Medium);
        if (args?.Avatar == null) { SetFeedbackMessage(FeedbackState.CODE_ERROR); previewLoadingCircle.SetActive(false); return; }
        
        // Half-body avatars are rejected here, so only full-body custom avatars reach the preview;
        // the instantiated object is destroyed rather than kept hidden.
        if (args.Metadata.BodyType == BodyType.HalfBody)
        {           
             SetFeedbackMessage(FeedbackState.ERROR_HALFBODY);

            // stop the currently instantiated avatar by destroying it
            Destroy(args.Avatar);
            previewLoadingCircle.SetActive(false);
            return;
        }

        // Set before PreviewAvatar so that the avatar-ID change event fired by LoadCustomAvatar
        // does not start a second download of the same ID.
        currentPreviewAvatarID = avatarID;
        PreviewAvatar(args);
        LocalPlayer.Instance.SetLocalAvatarIdentifier (avatarID);

        SetFeedbackMessage(FeedbackState.LOAD_SUCCESS);

        // reset selection of built in avatar
        builtInSelectionController.SelectBuiltInAvatar("");
    }

    enum FeedbackState {CLEAR, LOADING, CODE_ERROR, CODE_SUCCESS, ERROR_HALFBODY, LOAD_SUCCESS}

    private void SetFeedbackMessage(FeedbackState state)
    {
        switch(state) {
            case FeedbackState.CLEAR:
                // A single space instead of an empty string, together with a clear colour, hides
                // the message.
                codeFeedback.text = " ";
                codeFeedback.color = Color.clear;
                loadingCircle.SetActive(false);
                break;
            case FeedbackState.LOADING:
                codeFeedback.text = " ";
                codeFeedback.color = Color.clear;
                loadingCircle.SetActive(true);
                break;
            case FeedbackState.CODE_ERROR:
                codeFeedback.text = "Eingegebener Code entspricht keinem bekannten Ready Player Me Format.";
                codeFeedback.color = Color.red;
                loadingCircle.SetActive(false);
                break;
            case FeedbackState.ERROR_HALFBODY:
                codeFeedback.text = "Halfbody Avatar erkannt. Bitte verwenden Sie den Link unten, um einen Fullbody Avatar zu erstellen.";
                codeFeedback.color = Color.red;
                loadingCircle.SetActive(false);
                break;
            case FeedbackState.CODE_SUCCESS:
                codeFeedback.text = "Eingegebener Code entspricht bekanntem Ready Player Me Format.";
                codeFeedback.color = Color.green;
                loadingCircle.SetActive(false);
                break;
            case FeedbackState.LOAD_SUCCESS:
                codeFeedback.text = "Avatar erfolgreich geladen.";
                codeFeedback.color = Color.green;
                loadingCircle.SetActive(false);
                break;
        }
    }

}
