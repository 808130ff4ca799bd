using Pritatec;
using UnityEngine;

namespace Spaces
{
    /// <summary>
    /// The player's own menu (on the wrist in VR, on screen on the desktop): opened and closed by
    /// the menu hotkey or the controller's menu button through HotkeyManager, by menu buttons, and
    /// closed by dialogs, edit mode and the teleport map.
    /// </summary>
    public class PlayerMenu : MonoBehaviour
    {
        public static PlayerMenu Instance { get; private set; }

        [SerializeField] private GameObject menu;
        [SerializeField] private GameObject chatPanel;
        [Tooltip("The hand controller whose menu button opens and closes the menu in VR.")]
        [SerializeField] private SYLERIX_Controller menuController;

        public bool MenuIsOpen => menu.activeSelf;

        /// <summary>
        /// True in the frame the XR menu button went down.
        /// </summary>
        public bool GetPlayerMenuDown => menuController.MenuButtonDown;

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            // HotkeyManager reads the menu button through this menu and toggles it.
            Singleton<HotkeyManager>.Instance.InitPlayerMenu(this);
            // The chat panel follows the chat's visibility (chat toggle, Return, a player's chat button).
            Singleton<ChatController>.Instance.visibilityChagned += OnChatVisibilityChanged;
        }

        private void OnChatVisibilityChanged(ChatController chatController)
        {
            chatPanel.SetActive(chatController.ChatVisible);
        }

        public void Open()
        {
            menu.SetActive(true);
        }

        public void Close()
        {
            menu.SetActive(false);
        }

        public void ToggleMenu()
        {
            if (MenuIsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        /// <summary>
        /// Opens the menu with its chat panel shown.
        /// </summary>
        public void OpenChatPanel()
        {
            Open();
            chatPanel.SetActive(true);
        }
    }
}
