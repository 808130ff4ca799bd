/*
 * Drives the chat input bar through three modes: public chat with a target dropdown, private chat
 * with a header naming the recipient, and a user search panel. The ChatController singleton owns
 * the message target. This UI only asks it to change, and through messageTargetChanged it picks
 * the mode and dropdown index that match. ChangeMode tears down the old mode's panels and
 * listeners before setting up the new one. ActivateDropdown and ActivateTextInput keep their own
 * flags, so each listener is added and removed once. Text leaves through OnSubmitClicked, reached
 * from the button, from Enter without Shift, or from a finished touch keyboard.
 */
using System.Linq;
using Spaces.Chat;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;
using Utilities.Extensions;

public class ChatMessageInputUI : MonoBehaviour
{
    [Header("Elements"), SerializeField]
    private GameObject _headerDropdown;
    [Header("Elements"), SerializeField]
    private GameObject _headerPrivateMessage;
    [SerializeField]
    private TMP_Dropdown _targetDropdown;
    [SerializeField]
    private TMP_Text _privateMessageTargetText;
    [SerializeField]
    private Spaces_UI_Button _exitPrivateMessageButton;
    [SerializeField]
    private ChatUserSearchUI _userSearchUI;
    [SerializeField]
    private TMP_InputField _textInput;
    private bool _textInputActive;
    [SerializeField]
    private Spaces_UI_Button _submitButton;


    [Header("Localization"), SerializeField]
    private LocalizedString _publicTargetString;
    [Header("Localization"), SerializeField]
    private LocalizedString _privateTargetString;
    [Header("Localization"), SerializeField]
    private LocalizedString _roomTargetString;

    /// <summary>
    /// This flag and _textInputActive mirror whether listeners are attached; starting false matches
    /// a fresh object that has none.
    /// </summary>
    private bool _dropdownActive;
    private ChatController _controller;
    /// <summary>
    /// Starts as None, the enum's first value, so the first ChangeMode has nothing to deactivate.
    /// </summary>
    private Mode _mode;

    /// <summary>
    /// False while no controller is set, that is, before the first OnEnable.
    /// </summary>
    public bool HasCommands => _controller != null && _controller.IsLocalUserHostOrModerator();

    private void OnEnable()
    {
        _controller = Singleton<ChatController>.Instance;
        _controller.InputFocusRequested += OnRequestInputFocus;
        _controller.messageTargetChanged += OnMessageTargetChanged;
        // Called once directly so the UI matches the current target without waiting for the next
        // change.
        OnMessageTargetChanged(_controller);
    }

    private void Update()
    {
        if (!_textInput.isFocused) { return; }
        // Shift+Enter is not treated as a submit; only plain Enter (main or keypad) sends while
        // the field has focus.
        bool submit = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
        bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        if (submit && !shiftHeld)
        {
            OnSubmitClicked();
        }
    }

    private void OnDisable()
    {
        _controller.InputFocusRequested -= OnRequestInputFocus;
        _controller.messageTargetChanged -= OnMessageTargetChanged;

        // Switching to None runs only the teardown half of ChangeMode, which detaches the
        // listeners the current mode added.
        ChangeMode(Mode.None);
    }

    private void OnMessageTargetChanged(ChatController controller)
    {
        // Dropdown indexes follow the option order built in ActivateDropdown: 0 room, 1 private, 2
        // the third option. SetValueWithoutNotify keeps OnDropdownValueChanged from firing and
        // asking the controller again. Any other target leaves the mode as it is.
        switch (controller.CurrentMessageTarget)
        {
            default:
                break;
            case MessageTarget.CurrentRoom:
                ChangeMode(Mode.PublicChat);
                _targetDropdown.SetValueWithoutNotify(0);
                break;
            case MessageTarget.SpecificUser:
                ChangeMode(Mode.PrivateChat);
                _targetDropdown.SetValueWithoutNotify(1);
                break;
            case MessageTarget.CurrentEvent:
                ChangeMode(Mode.PublicChat);
                _targetDropdown.SetValueWithoutNotify(2);
                break;
        }
    }

    protected void OnRequestInputFocus(ChatController controller)
    {
        // A focus request leaves user search, because the text input is not active in that mode;
        // the mode and dropdown go back to the controller's current target.
        if (_mode == Mode.UserSearch)
        {
            OnMessageTargetChanged(_controller);
        }
        _textInput.Select();
        _textInput.ActivateInputField();
    }

    private void ChangeMode(Mode mode)
    {
        // Re-entering the current mode would add its listeners a second time, so it is ignored.
        if (mode == _mode) { return; }

        //deactivate mode
        switch (_mode)
        {
            case Mode.PublicChat:
                ActivateDropdown(false);
                ActivateTextInput(false);
                break;
            case Mode.PrivateChat:
                _headerPrivateMessage.SetActive(false);
                _exitPrivateMessageButton.onClick.RemoveListener(OnExitPrivateChatClicked);
                ActivateTextInput(false);
                break;
            case Mode.UserSearch:
                _userSearchUI.ClearSearchableUsers();
                _userSearchUI.SetActive(false);
                _userSearchUI.SearchCancelled -= OnSearchCancelled;
                _userSearchUI.UserSelected -= OnSearchUserSelected;
                break;
        }

        _mode = mode;
        //activate mode
        switch (_mode)
        {
            default:
                break;
            case Mode.PublicChat:
                ActivateDropdown(true);
                ActivateTextInput(true);
                break;
            case Mode.PrivateChat:
                _headerPrivateMessage.SetActive(true);
                // Reads TargetUser, so the controller must already hold a user target when private
                // mode is entered.
                _privateMessageTargetText.text = "<b>" + _controller.TargetUser.Name + "</b> (" + _controller.TargetUser.ID + ")";
                _exitPrivateMessageButton.onClick.AddListener(OnExitPrivateChatClicked);
                ActivateTextInput(true);
                break;
            case Mode.UserSearch:
                _userSearchUI.SetActive(true);
                // The candidates are a snapshot of the users connected right now. The local user
                // is dropped unless self-messaging is allowed.
                _userSearchUI.SetSearchableUsers(_controller.ConnectedChatUsers.ToArray());
                if (!_controller.AllowSelfMessage)
                {
                    _userSearchUI.RemoveSearchableUser(_controller.LocalUserInfo);
                }
                _userSearchUI.SearchCancelled += OnSearchCancelled;
                _userSearchUI.UserSelected += OnSearchUserSelected;
                _userSearchUI.FocusInput();
                break;
        }
    }

    private void OnSearchCancelled(ChatUserSearchUI uI)
    {
        _controller.SetMessageTargetToRoom();
    }

    private void OnSearchUserSelected(ChatUserSearchUI uI, ChatUserInfo info)
    {
        // A null user counts as a cancel and sends the target back to the room.
        if(info == null) { OnSearchCancelled(uI); return; }
        _controller.SetMessageTargetToUser(info);
    }

    private void OnExitPrivateChatClicked()
    {
        _controller.SetMessageTargetToRoom();
    }

    private void ActivateDropdown(bool on)
    {
        if (_dropdownActive == on) { return; }
        _dropdownActive = on;
        if (on)
        {
            _targetDropdown.ClearOptions();
            // The third option exists only when global chat is both available and sendable, so
            // otherwise index 2 cannot be picked.
            if (_controller.IsGlobalChatAvailable && _controller.CanSendGlobalMessages)
            {
                _targetDropdown.AddOptions(new System.Collections.Generic.List<string>() {_roomTargetString.GetLocalizedString(), _privateTargetString.GetLocalizedString(), _publicTargetString.GetLocalizedString() });
            }
            else
            {
                _targetDropdown.AddOptions(new System.Collections.Generic.List<string>() { _roomTargetString.GetLocalizedString(), _privateTargetString.GetLocalizedString() });
            }
            _targetDropdown.onValueChanged.AddListener(OnDropdownValueChanged);
        }
        else
        {
           // Options are cleared on deactivation and rebuilt on activation, so each activation
           // reflects the controller's flags at that moment.
           _targetDropdown.ClearOptions();
           _targetDropdown.onValueChanged.RemoveListener(OnDropdownValueChanged);
        }
        _headerDropdown.SetActive(on);
    }

    private void OnDropdownValueChanged(int value)
    {
        switch (value) {
            default:
                break;
            case 0:
                _controller.SetMessageTargetToRoom();
                break;
            case 1:
                // Picking private opens the search without telling the controller; the target
                // changes only after a user is picked or the search is cancelled.
                ChangeMode(Mode.UserSearch);
                break;
            case 2:
                _controller.SetMessageTargetToPublic();
                break;
        }
    }

    private void ActivateTextInput(bool on)
    {
        if (on == _textInputActive) { return; }
        _textInputActive = on;
        if (on)
        {
            _textInput.onValueChanged.AddListener(OnTextInputChanged);
            _textInput.onTouchScreenKeyboardStatusChanged.AddListener(OnTouchKeyboardStateChanged);
            // Trimmed, so text made only of spaces, e.g. three spaces, leaves the button disabled.
            _submitButton.interactable = !string.IsNullOrEmpty(_textInput.text.Trim());
            _submitButton.onClick.AddListener(OnSubmitClicked);
        }
        else
        {
            _textInput.onValueChanged.RemoveListener(OnTextInputChanged);
            _textInput.onTouchScreenKeyboardStatusChanged.RemoveListener(OnTouchKeyboardStateChanged);
            _submitButton.interactable = false;
            _submitButton.onClick.RemoveListener(OnSubmitClicked);
        }
    }

    private void OnTouchKeyboardStateChanged(TouchScreenKeyboard.Status status)
    {
        // Done on the on-screen keyboard submits just like Enter.
        if(status == TouchScreenKeyboard.Status.Done) { OnSubmitClicked(); } 
    }

    private void OnTextInputChanged(string arg0)
    {
        _submitButton.interactable = !string.IsNullOrEmpty(_textInput.text.Trim());
    }

    private void OnSubmitClicked()
    {
        // Whitespace-only text is never sent, and what is sent is the trimmed text.
        if (string.IsNullOrEmpty(_textInput.text.Trim())) { return; }
        _controller.SubmitMessage(_textInput.text.Trim());
        // SetTextWithoutNotify does not raise OnTextInputChanged, so the button is disabled by
        // hand on the next line.
        _textInput.SetTextWithoutNotify("");
        _submitButton.interactable = false;
    }

    private enum Mode
    {
        None, PublicChat, PrivateChat, UserSearch
    }
}
