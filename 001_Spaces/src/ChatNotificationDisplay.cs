/*
 * Keeps a chat toggle button in step with the ChatController's ChatVisible flag, and shows the
 * button only while chat is connected. Clicks on toggleButton set the flag directly. The
 * toggle-chat hotkey instead flips the flag and syncs a Toggle on this object without
 * notification. Both paths end in UpdateDisplay, which swaps the icons and the label text. Photon
 * chat listener callbacks either only log or do nothing.
 */
using Photon.Chat;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class ChatNotificationDisplay : MonoBehaviour, IChatClientListener
{
    [SerializeField]
    private Toggle toggleButton;

    [SerializeField]
    [FormerlySerializedAs("activeIcon")]
    private Image activeIcon;

    [FormerlySerializedAs("inactiveIcon")]
    [SerializeField]
    private Image inactiveIcon;

    private string activeText = "";
    private string inactiveText = "";

    [SerializeField]
    private Text label;

    private void Start()
    {
        // The label found among the children replaces any label assigned in the inspector; it may
        // be null, hence the checks below.
        label = GetComponentInChildren<Text>();
        Init();
        // These subscriptions live on singletons and keep firing while this object is inactive,
        // which is how OnConnected can reactivate it.
        Singleton<ChatController>.Instance.ChatConnectedChanged += OnChatConnected;
        Singleton<HotkeyManager>.Instance.OnToggleChatDown += UpdateDisplayExternal;
        toggleButton.onValueChanged.AddListener(OnToggleButton);
    }

    private void OnToggleButton(bool state)
    {
        Singleton<ChatController>.Instance.ChatVisible = state;
        UpdateDisplay();
    }

    private void OnChatConnected(bool isConnected)
    {
        if(isConnected) { OnConnected(); }
        else { OnDisconnected(); }
    }

    private void OnDestroy()
    {
        // Unsubscribes from both singletons so their events no longer reach this destroyed object.
        OnDisconnected();
        Singleton<ChatController>.Instance.ChatConnectedChanged -= OnChatConnected;
        Singleton<HotkeyManager>.Instance.OnToggleChatDown -= UpdateDisplayExternal;
        toggleButton.onValueChanged.RemoveListener(OnToggleButton);
    }

    private void Init()
    {
        if (label)
            label.text = activeText;

        UpdateDisplay();
    }

    public void UpdateDisplayExternal()
    {
        Singleton<ChatController>.Instance.ChatVisible = !Singleton<ChatController>.Instance.ChatVisible;
        Toggle toggle = GetComponent<Toggle>();
        if (toggle)
        {
            // Set without notify, so OnToggleButton does not flip ChatVisible a second time.
            toggle.SetIsOnWithoutNotify(Singleton<ChatController>.Instance.ChatVisible);
        }
        UpdateDisplay();
    }

    private void UpdateDisplay()
    {
        // While chat is visible, the active icon shows and the label gets inactiveText; while
        // hidden, it is the reverse.
        if (Singleton<ChatController>.Instance.ChatVisible)
        {
            activeIcon.gameObject.SetActive(true);
            inactiveIcon.gameObject.SetActive(false);
            if (label)
            {
                label.text = inactiveText;
            }
        }
        else
        {
            activeIcon.gameObject.SetActive(false);
            inactiveIcon.gameObject.SetActive(true);
            if (label)
            {
                label.text = activeText;
            }
        }
    }

    #region IChatClientListener methods
    public void OnConnected()
    {
        gameObject.SetActive(true);
    }

    public void OnDisconnected()
    {
        gameObject.SetActive(false);
    }

    public void OnGetMessages(string channelName, string[] senders, object[] messages)
    {
        Debug.Log("### ChatNotificationDisplay OnMessage");
    }

    public void OnPrivateMessage(string sender, object message, string channelName)
    {
        Debug.Log("### ChatNotificationDisplay OnPrivateMessage");
    }

    public void DebugReturn(ExitGames.Client.Photon.DebugLevel level, string message) { }
    public void OnChatStateChange(ChatState state) { }
    public void OnSubscribed(string[] channels, bool[] results) { }
    public void OnUnsubscribed(string[] channels) { }
    public void OnStatusUpdate(string user, int status, bool gotMessage, object message) { }
    public void OnUserSubscribed(string channel, string user) { }
    public void OnUserUnsubscribed(string channel, string user) { }

    #endregion
}
