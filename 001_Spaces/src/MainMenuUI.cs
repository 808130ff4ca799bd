using Fusion.XR.Shared;
using Melritec.Spaces;
using Melritec.Spaces.Platform;
using Spaces;
using Spaces.Common;
using Spaces.Workspace.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;

/// <summary>
/// Main menu that switches between tab pages on the right. It adapts tabs to guests, event
/// participants and moderators and handles logout, leaving, invite codes and quitting.
/// </summary>
[RequireComponent(typeof(Canvas))]
public class MainMenuUI: MonoBehaviour
{
    public HotkeyManager HotkeyManager;

    [Header("General User Info")]
    public TMP_Text displayNameText;
    public TMP_Text uniqueUsernameText;
    public Image userPortrait;
  
    [Header("Left side buttons")]
    public Button button_Campus;
    public Button button_Workspaces;
    public Button button_Content;
    public Button button_Avatar;
    public Button button_MediaCenter;
    public Button button_Settings;
    public Button button_Impress;
    public Button button_Logout;
    public Button button_Leave;
    public Button button_Close_Window;
    public Button button_Close_App;
    public Button button_Enter_Code;
  
    [Header("Right side content")]
    public GameObject content_Campus;
    public GameObject content_Workspaces; 
    public GameObject content_LearningSpaces;
    public GameObject content_Avatar;
    public GameObject content_MediaCenter;  
    public GameObject content_Settings;
    public GameObject content_Impress;
    public GameObject SaveLoadWorkspaceButtons;
    public GameObject roomEnteringPopup;
    public GameObject mediumEditingPopup;

    public Button button_CreateWorkspace;

    public GameObject vrStartButton;

    [Space]
    public Image footerImage;
    public Image campusImage;
    public Text campusName;
    public string CampusName => CustomizationLoader.Instance.customizationSetting.campusName;
    public Button iconButton_Impress;

    public Button uploadButton;

    [Header("Localization")]
    public LocalizedString logoutDialogTitle;
    public LocalizedString logoutDialogAllDevices;
    public LocalizedString logoutDialogConfirmButton, logoutDialogCancelButton;
    public LocalizedString enterInviteCodeText;
    public LocalizedString invalidCodeText;

    private RPM_AvatarLoader avatarLoader = new RPM_AvatarLoader();

    /********************************************************************************/
    /* Unity Lifecycle */
    public void Awake()
    {
        PopulateButtonEvents();

        // The menu starts hidden after its buttons are wired. OnEnable then runs on every open,
        // while Start runs only on the first open, after that first OnEnable.
        gameObject.SetActive(false);
    }

    public void OnEnable()
    {
        Debug.Log("MainMenuUI OnEnable");
        
        // legacy workaround for MainMeun reopen
        if (LocalPlayer.Instance != null && (string.IsNullOrEmpty(LocalPlayer.Instance.LocalAvatarIdentifier) || string.IsNullOrEmpty(LocalPlayer.Instance.LocalUserName)))
        {
            OnButtonAvatar();
        }
        else
        {
            if (CustomizationLoader.Instance != null && CustomizationLoader.Instance.customizationSetting.hasMainCampus)
            {
                OnButtonCampus();
            }
            else
            {
                // no campus allowed for guests
                if (LocalPlayer.IsGuest)
                {
                    OnButtonAvatar();
                }
                else
                {
                    OnButtonWorkpaces();
                }
            }
        }
        
        UpdateScreen();

        if (LocalPlayer.Instance != null)
        {
            // UpdateDisplayname ignores its argument and reads the name from LocalPlayer, so an
            // empty string is enough here.
            UpdateDisplayname("");
            UpdateUniqueUsername(LocalPlayer.Instance.LocalUniqueUserName);
        }
    }

    void Start()
    {
        FindObjectOfType<FusionConnectionManager>().OnConnectionStatusChanged += UpdateScreen;
        LocalPlayer.OnLocalDisplayNameChanged += UpdateDisplayname;
        LocalPlayer.OnLocalUniqueNameChanged += UpdateUniqueUsername;
        LocalPlayer.OnAppUserUpated += UpdateCI;
        UpdateCI();
    }


    /// <summary>
    /// Unity event that is called when the MainMenu object is destroyed
    /// </summary>
    private void OnDestroy()
    {
        LocalPlayer.OnLocalDisplayNameChanged -= UpdateDisplayname;
        LocalPlayer.OnLocalUniqueNameChanged -= UpdateUniqueUsername;
        LocalPlayer.OnAppUserUpated -= UpdateCI;
        var connectionManager = FindObjectOfType<FusionConnectionManager>();
        if (connectionManager != null) connectionManager.OnConnectionStatusChanged -= UpdateScreen;

        // Cancels avatar loads still running for this menu.
        avatarLoader.cancelTokenSource.Cancel();
    }

    /// <summary>
    /// Populates button event handlers
    /// </summary>
    private void PopulateButtonEvents()
    {
        AddTriggerEvents(button_Campus, EventTriggerType.PointerClick, OnButtonCampus);
        AddTriggerEvents(button_Content, EventTriggerType.PointerClick, OnButtonRooms);
        AddTriggerEvents(button_Workspaces, EventTriggerType.PointerClick, OnButtonWorkpaces);
        AddTriggerEvents(button_Avatar, EventTriggerType.PointerClick, OnButtonAvatar);
        AddTriggerEvents(button_MediaCenter, EventTriggerType.PointerClick, OnButtonMediaCenter);
        AddTriggerEvents(button_Settings, EventTriggerType.PointerClick, OnButtonSettings);
        AddTriggerEvents(button_Impress, EventTriggerType.PointerClick, OnButtonImprint);
        AddTriggerEvents(iconButton_Impress, EventTriggerType.PointerClick, OnButtonImprint);
        AddTriggerEvents(button_Close_Window, EventTriggerType.PointerClick, OnButtonClose);
        AddTriggerEvents(button_Close_App, EventTriggerType.PointerClick, CloseApp);
        AddTriggerEvents(button_Enter_Code, EventTriggerType.PointerClick, EnterCode);
        AddTriggerEvents(button_CreateWorkspace, EventTriggerType.PointerClick, OnButtonCreateWorkspace);
    }

    /// <summary>
    /// Wrapper that sets a button interactable and reset the alpha value
    /// </summary>
    /// <param name="button">Button to set interactable</param>
    private void SetButtonEnabled(Button button)
    {
        button.interactable = true;
        var colors = button.GetComponent<Image>().color;
        colors.a = 1;
        button.GetComponent<Image>().color = colors;

        //Background Image and text color
        button.GetComponentsInChildren<Image>()[1].color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
        button.GetComponentInChildren<Text>().color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
    }

    /// <summary>
    /// Wrapper that sets a button to non interactable and updates its alpha value
    /// </summary>
    /// <param name="button">Button to set non interactable</param>
    private void SetButtonDisabled(Button button)
    {
        button.interactable = false;
        var colors = button.GetComponent<Image>().color;
        colors.a = 0f;
        button.GetComponent<Image>().color = colors;

        //Background Image and text color
        button.GetComponentsInChildren<Image>()[1].color = new Color(1.0f, 1.0f, 1.0f, 0.5f);
        button.GetComponentInChildren<Text>().color = new Color(1.0f, 1.0f, 1.0f, 0.5f);
    }


    /// <summary>
    /// Updates Main Menu UI depending on Connection Status
    /// </summary>
    public void UpdateScreen()
    {
        // Leave is offered only outside the start room.
        button_Leave.gameObject.SetActive(!RoomController.InStartroom);
    }

    /// <summary>
    /// Updates Display Name Info
    /// </summary>
    public void UpdateDisplayname(string name)
    {
        displayNameText.text = LocalPlayer.GetLocalPlayerName(true);
    }

    /// <summary>
    /// Updates Unique-Username Info
    /// </summary>
    private void UpdateUniqueUsername(string uniqueusername)
    {
        // A null or empty name shows a single space instead of clearing the field.
        uniqueUsernameText.text = string.IsNullOrEmpty(uniqueusername) ? " " : uniqueusername;
    }

    /// <summary>
    /// UI Button Handler - 'Close' Button
    /// </summary>
    public void OnButtonClose()
    {
        CloseMenu();
    }

    /// <summary>
    /// UI Button Handler - 'Campus' Button
    /// </summary>
    public void OnButtonCampus()
    {
        DisableContents();
        content_Campus.SetActive(true);
        // The open tab's button is made non-interactable so it cannot be reselected.
        // DisableContents restores it when another tab opens.
        button_Campus.interactable = false;
    }

    /// <summary>
    /// UI Button Handler - 'Content' Button
    /// </summary>
    public void OnButtonRooms()
    {
        Debug.Log("MainMenuUI: OnButtonRooms");
        DisableContents();
        content_LearningSpaces.SetActive(true);
        SaveLoadWorkspaceButtons.SetActive(false);
        button_Content.interactable = false;
        content_LearningSpaces.GetComponentInChildren<RoomListManager>().UpdateButtonList();
    }

    /// <summary>
    /// UI Button Handler - 'Workspaces' Button
    /// </summary>
    public void OnButtonWorkpaces()
    {
        Debug.Log("MainMenuUI: OnButtonWorkpaces");
        DisableContents();
        content_Workspaces.SetActive(true);
        button_Workspaces.interactable = false;
    }

    /// <summary>
    /// UI Button Handler - 'Avatar' Button
    /// </summary>
    public void OnButtonAvatar()
    {
        Debug.Log("MainMenuUI: OnButtonAvatar");
        DisableContents();
        content_Avatar.SetActive(true);
        button_Avatar.interactable = false;
    }

    /// <summary>
    /// UI Button Handler - 'MediaCenter' Button
    /// </summary>
    public void OnButtonMediaCenter()
    {
        Debug.Log("MainMenuUI: OnButtonMediaCenter");
        DisableContents();
        content_MediaCenter.SetActive(true);
        button_MediaCenter.interactable = false;
        if (uploadButton)
        {
            // Uploads are hidden for guests and event participants. The button is optional, hence
            // the null check.
            uploadButton.gameObject.SetActive(!LocalPlayer.IsGuest && !LocalPlayer.IsEventParticipant);
        }
    }

    /// <summary>
    /// UI Button Handler - 'Settings' Button
    /// </summary>
    public void OnButtonSettings()
    {
        Debug.Log("MainMenuUI: OnButtonSettings");
        DisableContents();
        content_Settings.SetActive(true);
        button_Settings.interactable = false;
        // The VR start button is shown only for a desktop rig in the start room and is hidden on
        // every other visit to Settings.
        vrStartButton.SetActive(false);
        if (SpacesRigManager.Instance != null && SpacesRigManager.Instance.CurrentRigType == SpacesPlayerRigType.Desktop && RoomController.InStartroom)
        {
            vrStartButton.SetActive(true);
        }
    }

    /// <summary>
    /// UI Button Handler - 'Create Workspace' Button
    /// </summary>
    public void OnButtonCreateWorkspace()
    {
        // The workspace window opens on its prompt page, where the user picks a template.
        var editWorkspaceWindow = FindObjectOfType<EditWorkspaceWindowController>(true);
        editWorkspaceWindow.gameObject.SetActive(true);
        editWorkspaceWindow.ShowPrompt();
    }

    /// <summary>
    /// UI Button Handler - 'Imprint' Button
    /// </summary>
    public void OnButtonImprint()
    {
        Debug.Log("MainMenuUI: OnButtonImprint");
        DisableContents();
        content_Impress.SetActive(true);
        button_Impress.interactable = false;
    }

    /// <summary>
    /// Updates the CustomizationInfo, Campus Info etc.
    /// </summary>
    void UpdateCI()
    {
        Debug.Log("MainMenuUI: UpdateCI");

        // UpdateCI first runs from Start, after the first OnEnable, so without a main campus it
        // moves to Workspaces only from the hidden campus page and keeps the tab OnEnable picked.
        // The role-based tab adjustments below run only when a main campus exists.
        if (!CustomizationLoader.Instance.customizationSetting.hasMainCampus)
        {
            button_Campus.gameObject.SetActive(false);
            if (content_Campus.activeSelf) OnButtonWorkpaces();
        } else
        {
            if (CustomizationLoader.Instance.customizationSetting.useOrgCampus && LocalPlayer.GetCampusIdentifier() != null && LocalPlayer.GetCampusIdentifier() != "")
            {
                string campusIdentifier = LocalPlayer.GetCampusIdentifier();

                Debug.Log("UpdateCI: Loading image for Campus identifier: " + campusIdentifier);

                // The platform is asked for a 900 by 500 thumbnail, which is loaded into
                // campusImage without a fade.
                SpacesPlatformClient.instance.GetAssetBundleThumbnailURL(
                    msg =>
                    {
                        Davinci.get()
                            .load(msg.thumbnail_url)
                            .setFadeTime(0f)
                            .into(campusImage)
                            .start();
                    },
                    null,
                    campusIdentifier,
                    900,
                    500);
            }
            else
            {
                var campusImageTex = CustomizationLoader.Instance.customizationSetting.campusImage;
                if (campusImageTex)
                {
                    // The sprite covers the whole texture with its pivot at the bottom-left and 1
                    // pixel per unit. The cast throws if the configured image is not a Texture2D.
                    campusImage.sprite = Sprite.Create((Texture2D)campusImageTex, new Rect(0, 0, campusImageTex.width, campusImageTex.height), Vector2.zero, 1f);
                }
            }

            CustomizationAdjustments();
        }
    }
    
    private void CustomizationAdjustments()
    {
        // workspaces for guests disabled? Then both tabs are non interactable
        if (LocalPlayer.IsGuest && !CustomizationLoader.Instance.customizationSetting.showWorkspacesForGuests)
        {
            SetButtonDisabled(button_Workspaces);
            SetButtonDisabled(button_Content);
        } else 
            // how is the visibility configured for joining event participants?
            if (LocalPlayer.IsEventParticipant)
            {
                button_Workspaces.gameObject.SetActive(
                    CustomizationLoader.Instance.customizationSetting.showWorkspacesForParticipants);
                button_Content.gameObject.SetActive(CustomizationLoader.Instance.customizationSetting.showContentForParticipants);
            } else
                // how is the visibility configured for joining event moderators?
                if (LocalPlayer.IsEventModerator)
                {
                    button_Workspaces.gameObject.SetActive(CustomizationLoader.Instance.customizationSetting
                        .showWorkspacesForModerators);
                    button_Content.gameObject.SetActive(CustomizationLoader.Instance.customizationSetting
                        .showContentForModerators);
                } else
                    // workspaces and content area should be visible
                {
                    SetButtonEnabled(button_Workspaces);
                    SetButtonEnabled(button_Content);
                }

        // mediathek for guests disabled? Then tab is non interactable
        if (LocalPlayer.IsGuest && !CustomizationLoader.Instance.customizationSetting.showMediathekForGuests)
        {
            SetButtonDisabled(button_MediaCenter);
        } else // mediathek area should be visible
        {
            SetButtonEnabled(button_MediaCenter);
        }
    }

    /// <summary>
    /// Wrapper to add Trigger Events to Buttons
    /// </summary>
    public EventTrigger AddTriggerEvents(Selectable selectable, EventTriggerType type, UnityAction callback)
    {
        EventTrigger trigger;
        if (selectable.gameObject.TryGetComponent(out trigger) == false)
        {
            trigger = selectable.gameObject.AddComponent<EventTrigger>();
        }

        var entry = new EventTrigger.Entry();
        entry.eventID = type;
        // Clicks are routed through EventTrigger, which fires even on non-interactable buttons, so
        // this check is what makes a greyed-out tab or the already open tab ignore clicks. Each
        // call adds another entry, so wiring the same button twice runs its handler twice.
        entry.callback.AddListener((x) =>
        {
            if (selectable.IsInteractable())
            {
                callback.Invoke();
            }
        });

        trigger.triggers.Add(entry);
        return trigger;
    }

    /// <summary>
    /// Helper method to disable all major menu contents
    /// </summary>
    void DisableContents()
    {
         content_Campus.SetActive(false);
         content_Workspaces.SetActive(false);
         content_LearningSpaces.SetActive(false);
         // Every tab switch goes through here, so each page and both popups are closed before the
         // new page is activated.
         content_Avatar.SetActive(false);
         content_MediaCenter.SetActive(false);
         content_Settings.SetActive(false);
         content_Impress.SetActive(false);
        
         //also disable popups
         roomEnteringPopup.SetActive(false);
         mediumEditingPopup.SetActive(false);

         //resetting the button interactability does no harm
         button_Campus.interactable = true;
         // Content follows the guest workspace flag, not a content flag, which matches
         // CustomizationAdjustments disabling both tabs on that same flag.
         button_Content.interactable = LocalPlayer.IsGuest ? CustomizationLoader.Instance.customizationSetting.showWorkspacesForGuests : true;
         button_Workspaces.interactable = LocalPlayer.IsGuest ? CustomizationLoader.Instance.customizationSetting.showWorkspacesForGuests : true;
        
        button_Avatar.interactable = true;
        button_MediaCenter.interactable = LocalPlayer.IsGuest ? CustomizationLoader.Instance.customizationSetting.showMediathekForGuests : true;
        button_Settings.interactable = true;
        button_Impress.interactable = true;
        iconButton_Impress.interactable = true;
    }

    /// <summary>
    /// UI Button Handler - 'Logout' Button
    /// </summary>
    public void OnButtonLogout()
    {
        Debug.Log("OnButtonLogout");
        if (LocalPlayer.IsGuest)
        {
            Logout(true);
        } else
        {
            var confirmDialog = FindObjectOfType<ConfirmDialog>(true);
            Debug.Log("Open Confirm Dialog");
            // The dialog's toggle decides whether the logout applies to all devices.
            confirmDialog.OpenToggleConfirmDialog(allDevices =>
            {
                Logout(allDevices);
            }, null, false, true, logoutDialogTitle.GetLocalizedString(), " ", logoutDialogAllDevices.GetLocalizedString(), logoutDialogConfirmButton.GetLocalizedString(), logoutDialogCancelButton.GetLocalizedString());
        }
    }

    /// <summary>
    /// Performs logout
    /// </summary>
    /// <param name="allDevices"></param>
    private void Logout(bool allDevices)
    {
        Debug.Log("Performing Logout");
        // WelcomeUI is found while still inactive, before logout changes any state.
        var welcomeUI = FindObjectOfType<WelcomeUI>(true);
        //logout
        LocalPlayer.Logout(allDevices);
        welcomeUI.gameObject.SetActive(true);
        gameObject.SetActive(false);
        // workaround to prevent logout-loops while logoutdialog is open 
        RoomController.instance.GotoStartroom(false);
    }
    
    /// <summary>
    /// UI Button Handler - 'Leave' Button
    /// </summary>
    public void OnButtonLeave()
    {
        FindObjectOfType<RoomController>(true).GotoStartroom(false);
    }

    /// <summary>
    /// UI Button Handler - 'Open' Button
    /// </summary>
    public void OpenMenu()
    {
        // The menu will not open while the welcome screen is showing.
        if (!FindObjectOfType<WelcomeUI>(true).gameObject.activeInHierarchy)
        {
            gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// UI Button Handler - 'Close' Button
    /// </summary>
    public void CloseMenu()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// UI Button Handler - 'Campus' Button
    /// </summary>
    public void EnterCampus()
    {
        RoomController.instance.EnterCampus(null);
    }
    /// <summary>
    /// UI Button Handler - 'Close app' Button
    /// </summary>
    public static void CloseApp()
    {
        // Application.Quit has no effect in the Unity editor.
        Application.Quit();
    }

    /// <summary>
    /// UI Button Handler - 'JoinRoomByCode' Button
    /// </summary>
    public void EnterCode()
    {
        FindObjectOfType<ModalInputDialog>().OpenInputDialog(enterInviteCodeText.GetLocalizedString(), enteredCode =>
        {
            SpacesPlatformClient.instance.CheckInviteCode(
                msg =>
                {
                    // A valid code opens the entering popup for the workspace returned by the
                    // platform.
                    FindObjectOfType<RoomEnteringPopup>().Show(msg.workspace, null);
                },
            
                errormsg =>
                {
                    // Any error from the check is reported as an invalid code.
                    FindObjectOfType<InfoPopup>().ShowText(invalidCodeText.GetLocalizedString(), 3);
                },
                
                enteredCode
            );
        }, null, null, true);
    }

	
	
}
