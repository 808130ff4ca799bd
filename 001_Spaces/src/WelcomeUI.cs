/*
 * Drives the welcome canvas. On start it applies the customized footer logo and wires the two name
 * buttons, then UpdateLoginScreen picks a path from the local player's state. A registered user
 * either completes missing names or goes through the backend fetch to the main menu, a guest who
 * has logged in goes straight to the main menu, and anyone else sees the login screen in app-user
 * or event-user mode. Email registration posts the address, then the emailed code finishes
 * registration and re-runs UpdateLoginScreen. Every server call shown reports failure through
 * CallbackOnFail, which shows the message in messageText.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Melritec.Spaces.Platform;
using Spaces;

[RequireComponent(typeof(Canvas))]
public class WelcomeUI : MonoBehaviour
{

    [Header("Login window")]
    public GameObject container_loginScreen;

    public GameObject container_appUserlogin;
    public GameObject container_eventUserLogin;
    public GameObject container_guestLogin;
    public GameObject container_button_login_as_event_user;
    public GameObject container_button_login_with_email;

    public TMP_Text userRegisterEmailText;
    public TMP_Text codeText;

    [Header("Event Login")]
    public TMP_Text eventCodeText;
    public TMP_Text usernameText;
    /// <summary>
    /// The three event login values are filled only by the edit dialogs below. TrySendEventLogin
    /// posts nothing until all three are set.
    /// </summary>
    private string eventCode = "";
    private string eventUsername = "";
    private string eventLoginCode = "";
    public TMP_Text loginCodeText;

    [Header("Formular - Additional user infos")]
    public GameObject container_additionalUserInfos;

    [SerializeField] Button userNameButton;
    [SerializeField] Button uniqueUsernameButton;
    [SerializeField] TMP_Text emailDisplay;
    [SerializeField] TMP_Text userNameText;
    [SerializeField] TMP_Text uniqueUsernameText;

    [Space]
    public TMP_Text messageText;

    public Image footerImage;

    private ModalInputDialog modalInput;
    /// <summary>
    /// The dialog is looked up in the scene on first use and then cached. If none is found the
    /// field stays null and the search repeats on the next access.
    /// </summary>
    private ModalInputDialog ModalInput { get
        {
            if (modalInput == null) modalInput = FindObjectOfType<ModalInputDialog>();
            return modalInput;
        } }

    [Header("Localized Strings")]

    [SerializeField]
    LocalizedString emailPlaceholder;
    [SerializeField]
    LocalizedString codePlaceholder;
    [SerializeField]
    LocalizedString confirmationCodeSent;
    [SerializeField]
    LocalizedString invalidEmail;
    [SerializeField]
    LocalizedString registrationCodePlaceholder;

    [SerializeField]
    LocalizedString displayNamePlaceholder;
    [SerializeField]
    LocalizedString userIdPlaceholder;

    [SerializeField]
    LocalizedString selectNameAndId;

   /// <summary>
   /// The footer image is hidden when no footer logo is configured. The button listeners are added
   /// before UpdateLoginScreen, so the additional infos form is already wired when it is shown.
   /// </summary>
   private void Start()
    {
        Sprite footerLogo = CustomizationLoader.Instance.customizationSetting.footerLogo;
        if (footerLogo != null)
        {
            footerImage.sprite = footerLogo;
            footerImage.enabled = true;
        }
        else
        {
            footerImage.enabled = false;
        }

        userNameButton.onClick.AddListener(ChangeUserName);
        uniqueUsernameButton.onClick.AddListener(ChangeUniqueUsername);

        UpdateLoginScreen();
    }

   /// <summary>
   /// This runs from Start, from the registration and event login callbacks, and from Logout. Each
   /// path ends by blanking messageText, so callers that want to show a server message must set it
   /// afterwards.
   /// </summary>
   public void UpdateLoginScreen()
   {
        Debug.Log("Update Login Screen");
        if (!LocalPlayer.IsGuest)
        {
            Debug.Log("WelcomeUI: User is already registered.");

            //If user are already logged in hide the Login Screen
            container_loginScreen.SetActive(false);

            //Show additional user infos only for new users
            if (string.IsNullOrEmpty(LocalPlayer.Instance.LocalAppUser.username) || string.IsNullOrEmpty(LocalPlayer.Instance.LocalAppUser.unique_username))
            {
                Debug.Log("WelcomeUI: User is new. Show additional user infos formular.");
                //Show additional user infos formular
                container_additionalUserInfos.SetActive(true);
                emailDisplay.text = LocalPlayer.Instance.LocalAppUser.email;
                userNameText.text = LocalPlayer.Instance.LocalAppUser.username;
                uniqueUsernameText.text = LocalPlayer.Instance.LocalAppUser.unique_username;
                // The stored names are also sent for validation here. A success overwrites both
                // fields with the server's values.
                ValidateAppUserInfo(LocalPlayer.Instance.LocalAppUser.username, LocalPlayer.Instance.LocalAppUser.unique_username);
            }
            else
            {
                //not a new user - start login routine
                StartCoroutine(LoginRoutine());
            }
        } 
        //Your are a guest XOR you have not logged in
        else if (LocalPlayer.HasLoggedIn)
        {
            Login(); 
        }
        else
        {
            //User has not logged in
            Debug.Log("WelcomeUI: User is new. Show registration / login dialogue");
            container_loginScreen.SetActive(true);
            container_additionalUserInfos.SetActive(false);

            if (CustomizationLoader.Instance.customizationSetting.showEventUserLogin)
            {
                SwitchToEventUserLogin();
            }
            else
            {
                SwitchToAppUserLogin();
            }
        }

        // A single space rather than an empty string is written here.
        messageText.text = " ";
   }

    /// <summary>
    /// The guest login and the event user switch follow the customization flags. Both texts are
    /// reset to their localized placeholders, so switching modes discards an entered email or code.
    /// </summary>
    public void SwitchToAppUserLogin()
    {
        CustomizationSetting settings = CustomizationLoader.Instance.customizationSetting;

        container_appUserlogin.SetActive(true);
        container_eventUserLogin.SetActive(false);
        container_button_login_as_event_user.SetActive(settings.showEventUserLogin);
        container_guestLogin.SetActive(settings.allowGuestLogin);

        userRegisterEmailText.text = emailPlaceholder.GetLocalizedString();

        codeText.text = codePlaceholder.GetLocalizedString();
    }

    /// <summary>
    /// Guest login is always hidden in event mode. The typed event code, username and login code
    /// are kept.
    /// </summary>
    public void SwitchToEventUserLogin()
    {
        CustomizationSetting settings = CustomizationLoader.Instance.customizationSetting;

        container_appUserlogin.SetActive(false);
        container_eventUserLogin.SetActive(true);
        container_guestLogin.SetActive(false);

        container_button_login_with_email.SetActive(settings.showAppUserLogin);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void StartRegister()
    {
        ModalInput.OpenInputDialog(emailPlaceholder.GetLocalizedString(), OnConfirmEnterEmail, null);
    }

    // Called by ModalInputDialog after confirmation.
    public void OnConfirmEnterEmail(string email)
    {
        Debug.Log("Input: " + email);

        if (IsValidEmail(email))
        {
            messageText.text = string.Format(confirmationCodeSent.GetLocalizedString(), email);
            userRegisterEmailText.text = email;
            // The address is copied into userRegisterEmailText first, so
            // OnRegistrationButtonPressed can later resend to the same address.
            SpacesPlatformClient.instance.PostRegister(CallbackOnSuccess, CallbackOnFail, userRegisterEmailText.text);
        }
        else
            messageText.text = invalidEmail.GetLocalizedString();
    }

    // The email text is already set by the modal input callback
    public void OnRegistrationButtonPressed()
    {
        // The label starts as the localized placeholder set in SwitchToAppUserLogin, and that text
        // is checked like any other input.
        if (IsValidEmail(userRegisterEmailText.text))
        {
            messageText.text = string.Format(confirmationCodeSent.GetLocalizedString(), userRegisterEmailText.text);
            SpacesPlatformClient.instance.PostRegister(CallbackOnSuccess, CallbackOnFail, userRegisterEmailText.text);
        }
        else
            messageText.text = invalidEmail.GetLocalizedString();
    }

    public void StartRegistrationCode()
    {
        ModalInput.OpenInputDialog(registrationCodePlaceholder.GetLocalizedString(), OnConfirmEnterRegistrationCode, null);
    }

    // Registration code has been entered
    public void OnConfirmEnterRegistrationCode(string registration_key)
    {
        Debug.Log("Input: " + registration_key);
        // The code is kept in codeText so OnSendRegistrationCodeButtonPressed can post it again
        // without reopening the dialog.
        codeText.text = registration_key;
        SpacesPlatformClient.instance.PostFinishRegistration(CallbackOnRegistrationSuccess, CallbackOnFail, codeText.text);
    }


    public void OnSendRegistrationCodeButtonPressed()
    {
        SpacesPlatformClient.instance.PostFinishRegistration(CallbackOnRegistrationSuccess, CallbackOnFail, codeText.text);
    }

    public void StartEditEventCode()
    {
        // The dialog is titled with the current label and prefilled with the stored code.
        // Confirming updates both the field and the label, then tries to log in.
        ModalInput.OpenInputDialog(eventCodeText.text, (value =>
        {
            eventCode = eventCodeText.text = value;
            TrySendEventLogin();
        }), null, eventCode, true);
    }

    public void StartEditUsername()
    {
        ModalInput.OpenInputDialog(usernameText.text, (value =>
        {
            eventUsername = usernameText.text = value;
            TrySendEventLogin();
        }), null, eventUsername, true);
    }

    public void StartEditLoginCode()
    {
        ModalInput.OpenInputDialog(loginCodeText.text, (value =>
        {
            eventLoginCode = loginCodeText.text = value;
            TrySendEventLogin();
        }), null, eventLoginCode, true);
    }

    void TrySendEventLogin()
    {
        // Each edit dialog calls this method, so the login is posted right after whichever of the
        // three values is entered last. Editing any value later posts again.
        if (eventCode != "" && eventUsername != "" && eventLoginCode != "")
        {
            SpacesPlatformClient.instance.PostEventLogin(CallbackOnEventLoginSuccess, CallbackOnFail, eventCode, eventUsername, eventLoginCode);

        }
    }

    public void CallbackOnSuccess(SpacesPlatformClient.ApiMessage msg)
    {
        Debug.Log("Success: " + msg.message);

        messageText.text = msg.message;
    }

    public void CallbackOnRegistrationSuccess(SpacesPlatformClient.ApiMessage msg)
    {
        Debug.Log("Success: " + msg.message);

        // UpdateLoginScreen clears messageText, so the server message is written after it.
        UpdateLoginScreen();

        messageText.text = msg.message;
    }

    public void CallbackOnEventLoginSuccess(SpacesPlatformClient.ApiMessage msg)
    {
        Debug.Log("Success: " + msg.message);

        // An event user is given a random built-in avatar only when none is set, then the start
        // room is entered. Any other state sends the user back through UpdateLoginScreen, with the
        // message set afterwards.
        if (LocalPlayer.IsEventUser)
        {
            messageText.text = msg.message;

            if (string.IsNullOrEmpty(LocalPlayer.Instance.LocalAvatarIdentifier))
            {
                Debug.Log("Selecting random builtin avatar.");
                LocalPlayer.Instance.SetLocalAvatarIdentifier(AvatarController.RandomBuiltinAvatarID());
            }

            //Start the virtual event!
            RoomController.instance.GotoStartroom(false);
        }
        else
        {
            UpdateLoginScreen();
            messageText.text = msg.message;
        }
    }

    public void CallbackOnFail(string msg)
    {
        Debug.Log("Fail: " + msg);

        messageText.text = msg;
    }

    public void Logout()
    {
        // The screen is redrawn from the player state that remains after logout.
        LocalPlayer.Logout(false);

        UpdateLoginScreen();
    }

    /// <summary>
    /// This is used for guests who have logged in. Unlike LoginRoutine it fetches no user infos,
    /// and both paths require a StartMenuUI in the scene.
    /// </summary>
    public void Login()
    {
        Debug.Log("WelcomeUI: Login (as Guest)");

        ContentListManager.instance.UpdateContentList();
        FindObjectOfType<StartMenuUI>().SwitchToMainMenu();
    }

    // Fetch user infos from backend, then update the content list and open the main menu.
    IEnumerator LoginRoutine()
    {
        Debug.Log("WelcomeUI: LoginRoutine - fetch userinfos from backend.");
        ServerCommunicationCore.PlatformRequest request = LocalPlayer.Instance.FetchAppUpserFromBackend();
        // The request is polled once per frame. Only isDone is checked, so the content list update
        // and the main menu follow whether or not the fetch succeeded.
        yield return new WaitUntil(() => request.isDone);
        ContentListManager.instance.UpdateContentList();
        FindObjectOfType<StartMenuUI>().SwitchToMainMenu();
    }

    private bool IsValidEmail(string email)
    {
        string trimmedEmail = email.Trim();

        if (trimmedEmail.EndsWith("."))
        {
            return false;
        }
        try
        {
            var addr = new System.Net.Mail.MailAddress(email);
            return addr.Address == trimmedEmail;
        }
        catch
        {
            return false;
        }
    }

    private void ChangeUserName()
    {
        ModalInput.OpenInputDialog(displayNamePlaceholder.GetLocalizedString(), GetUsernameFromInput, null, userNameText.text, true);
    }

    private void ChangeUniqueUsername()
    {
        ModalInput.OpenInputDialog(userIdPlaceholder.GetLocalizedString(), GetUniqueUsernameFromInput, null, uniqueUsernameText.text, true);
    }

    private void GetUsernameFromInput(string userName)
    {
        // The typed display name is shown at once. A successful validation may replace it with the
        // server's version.
        userNameText.text = userName;
        ValidateAppUserInfo(userName, uniqueUsernameText.text);
    }

    private void GetUniqueUsernameFromInput(string uniqueUsername)
    {
        // The id is lowercased, so "Ann_X" becomes "ann_x". Unlike the display name, it is not
        // written to the field here; it appears only if validation succeeds.
        uniqueUsername = uniqueUsername.ToLower();
        ValidateAppUserInfo(userNameText.text, uniqueUsername);
    }

    private void ValidateAppUserInfo(string username, string uniqueUsername)
    {
        // Only the success callback updates the fields, and it writes back the server's values,
        // which can differ from what was typed. A rejected value leaves the fields unchanged and
        // shows the server's message.
        SpacesPlatformClient.instance.ValidateAppUser(
            (SpacesPlatformClient.ApiMessage msg) =>
            {
                userNameText.text = msg.app_user.username;
                uniqueUsernameText.text = msg.app_user.unique_username;
            },
            CallbackOnFail,
            username,
            uniqueUsername
        );
    }

    public void FinalizeRegistration()
    {
        // Both names must be non-empty before anything is sent. Otherwise a localized prompt is
        // shown.
        if(string.IsNullOrEmpty(userNameText.text) || string.IsNullOrEmpty(uniqueUsernameText.text))
        {
            messageText.text = selectNameAndId.GetLocalizedString();
            return;
        }

        // Validation runs again before saving, and the saved names are the ones the server returns
        // rather than the field texts. The login routine starts only after the update succeeds;
        // a rejection shows the server's message.
        SpacesPlatformClient.instance.ValidateAppUser((SpacesPlatformClient.ApiMessage msg) =>
            {
                SpacesPlatformClient.instance.UpdateAppUser(
                    (SpacesPlatformClient.ApiMessage a) => { 
                        StartCoroutine(LoginRoutine());
                    },
                    CallbackOnFail,
                    msg.app_user.username,
                    msg.app_user.unique_username,
                    null
                    );
            },
            CallbackOnFail,
            userNameText.text,
            uniqueUsernameText.text
        );
    }
}
