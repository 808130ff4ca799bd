/*
 * Shows one shared modal dialog in several forms: plain confirm, dropdown choice or checkbox
 * option. Each Open method clears the stored callbacks, resets the optional controls, stores its
 * own callbacks, fills in the labels and text, shows the dialog, tints the blocking panel and
 * records the hotkey state before disabling hotkeys. The two buttons are wired once in Awake to
 * OnOK and OnCancel. Those read whichever callbacks the last Open call stored, close the dialog
 * and then invoke them. Only the player dialog closes and later reopens the start and player
 * menus.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using Spaces;

namespace Melritec.Spaces
{
    public class ConfirmDialog : MonoBehaviour
    {
        [SerializeField] GameObject confirmDialogUI = default;
        [SerializeField] TextMeshProUGUI titleObject = default;
        [SerializeField] TextMeshProUGUI textObject = default;
        [SerializeField] Image blockingPanel = default;
        [SerializeField] Button cancelButton = default;
        [SerializeField] Button confirmButton = default;
        [SerializeField] float backgroundAlpha = 0.78125f;
        [SerializeField] Color blockingColor = default;

        [SerializeField] TMP_Dropdown dropdown;

        [SerializeField] Toggle toggleOption;
        [SerializeField] TMP_Text toggleText; // options toggle

        UnityAction callbackOnOK = default;
        UnityAction callbackOnCancel = default;

        UnityAction<int> dropdownCallbackOnOK = default;
        UnityAction<int> dropdownCallbackOnCancel = default;

        /// <summary>
        /// Holds whether hotkeys were on when the dialog opened. CloseDialog turns them back on
        /// whenever this is true.
        /// </summary>
        bool hotkeysEnabled = true;
        bool isPublic = false;

        StartMenuUI startMenuUI;
        PlayerMenu playerMenu;
        /// <summary>
        /// Set by DeactivateMenus and read by ActivateMenus, so a menu is reopened only if it was
        /// open when the player dialog was shown.
        /// </summary>
        bool wasStartMenuOpen = false;
        bool wasPlayerMenuOpen = false;

        void Awake()
        {
            // Both lookups include inactive objects, so the menus are found even while hidden at
            // startup.
            startMenuUI = GetComponentInParent<StartMenuUI>(true);
            playerMenu = FindObjectOfType<PlayerMenu>(true);

            confirmDialogUI.SetActive(false);

            titleObject.enabled = true;
            textObject.enabled = true;

            // Listeners are added once and stay bound. Each dialog changes behaviour by swapping
            // the callback fields rather than rebinding the buttons.
            cancelButton.onClick.AddListener(OnCancel);
            confirmButton.onClick.AddListener(OnOK);
        }

        void OnDestroy()
        {
            cancelButton.onClick.RemoveListener(OnCancel);
            confirmButton.onClick.RemoveListener(OnOK);
        }

        public void OpenPlayerConfirmDialog(string descriptionText, string cancelButtonLabel, string confirmButtonLabel, UnityAction callbackOnOK, UnityAction callbackOnCancel, bool hasBackground, string titleText = " ")
        {
            // Clearing all four callbacks first means a leftover callback from an earlier dialog
            // type can never fire on this dialog's buttons.
            RemoveButtonCallbacks();
            ResetUIElements();

            this.callbackOnOK = callbackOnOK;
            this.callbackOnCancel = callbackOnCancel;

            // Records the menus' open state and closes them. This must happen after
            // RemoveButtonCallbacks and before showing the dialog.
            DeactivateMenus();

            cancelButton.GetComponentInChildren<Text>(true).text = cancelButtonLabel;
            confirmButton.GetComponentInChildren<Text>(true).text = confirmButtonLabel;

            titleObject.text = titleText;
            textObject.text = descriptionText;

            textObject.enabled = true;

            dropdown.gameObject.SetActive(false);

            confirmDialogUI.SetActive(true);

            if (hasBackground)
                SetPanelAlpha(blockingColor, backgroundAlpha);
            else
                SetPanelAlpha(blockingColor, 0.00390625f);

            // Reads the current state first, so hotkeys that were already off stay off after the
            // dialog closes.
            hotkeysEnabled = HotkeyManager.Instance.HotkeysEnabled;
            if (hotkeysEnabled) HotkeyManager.Instance.DisableHotkeysAndRig();
        }

        public void OpenDropdownDialog(string descriptionText, string cancelButtonLabel, string confirmButtonLabel, UnityAction<int> dropdownCallbackOnOK, UnityAction<int> dropdownCallbackOnCancel, string[] options, int selected, bool hasBackground, string titleText = " ")
        {
            RemoveButtonCallbacks();
            ResetUIElements();

            this.dropdownCallbackOnOK = dropdownCallbackOnOK;
            this.dropdownCallbackOnCancel = dropdownCallbackOnCancel;

            cancelButton.GetComponentInChildren<Text>().text = cancelButtonLabel;
            confirmButton.GetComponentInChildren<Text>().text = confirmButtonLabel;

            titleObject.text = titleText;
            textObject.text = descriptionText;

            // The description is assigned but hidden, and the dropdown takes its place in the
            // layout.
            textObject.enabled = false;
            dropdown.gameObject.SetActive(true);

            confirmDialogUI.SetActive(true);

            // Replaces any options left over from an earlier dialog. For options {"A","B","C"} and
            // selected 1, "B" is shown as chosen.
            dropdown.options = new List<TMP_Dropdown.OptionData>();

            foreach (string s in options)
            {
                dropdown.options.Add(new TMP_Dropdown.OptionData(s));
            }
            dropdown.value = selected;

            if (hasBackground)
                SetPanelAlpha(blockingColor, backgroundAlpha);
            else
                SetPanelAlpha(blockingColor, 0.00390625f);

            hotkeysEnabled = HotkeyManager.Instance.HotkeysEnabled;
            if (hotkeysEnabled) HotkeyManager.Instance.DisableHotkeysAndRig();
        }

        public void OpenObjectConfirmDialog(string descriptionText, string cancelButtonLabel, string confirmButtonLabel, UnityAction callbackOnOK, UnityAction callbackOnCancel, bool hasBackground, string titleText = " ", bool lockMovement = true)
        {
            RemoveButtonCallbacks();
            ResetUIElements();

            this.callbackOnOK = callbackOnOK;
            this.callbackOnCancel = callbackOnCancel;

            cancelButton.GetComponentInChildren<Text>(true).text = cancelButtonLabel;
            confirmButton.GetComponentInChildren<Text>(true).text = confirmButtonLabel;

            titleObject.text = titleText;
            textObject.text = descriptionText;

            textObject.enabled = true;

            dropdown.gameObject.SetActive(false);

            confirmDialogUI.SetActive(true);

            if (hasBackground)
                SetPanelAlpha(blockingColor, backgroundAlpha);
            else
                SetPanelAlpha(blockingColor, 0.00390625f);

            hotkeysEnabled = HotkeyManager.Instance.HotkeysEnabled;
            // With lockMovement false, hotkeys stay on while the dialog is open.
            if (hotkeysEnabled && lockMovement) HotkeyManager.Instance.DisableHotkeysAndRig();
        }

        public void OpenToggleConfirmDialog(
            UnityAction<bool> callbackBoolOnOK,
            UnityAction callbackOnCancel,
            bool hasBackground,
            bool toggleDefault = true,
            string titleText = " ",
            string descriptionText = " ",
            string toggleText = " ",
            string confirmButtonLabel = " ",
            string cancelButtonLabel = " "
        )
        {
            Debug.Log("OpenToggleConfirmDialog: " + titleText);
            RemoveButtonCallbacks();
            ResetUIElements();

            // The toggle is read when OK is pressed, not when the dialog opens, so the callback
            // receives the user's final choice.
            callbackOnOK = () =>
            {
                callbackBoolOnOK(toggleOption.isOn);
            };
            this.callbackOnCancel = callbackOnCancel;

            cancelButton.GetComponentInChildren<Text>(true).text = cancelButtonLabel;
            confirmButton.GetComponentInChildren<Text>(true).text = confirmButtonLabel;

            titleObject.text = titleText;
            textObject.text = descriptionText;
            this.toggleText.text = toggleText;

            textObject.enabled = true;
            toggleOption.isOn = toggleDefault;

            // Shown after ResetUIElements hid it, so only this dialog type displays the toggle.
            toggleOption.gameObject.SetActive(true);

            confirmDialogUI.SetActive(true);

            if (hasBackground)
                SetPanelAlpha(blockingColor, backgroundAlpha);
            else
                SetPanelAlpha(blockingColor, 0.00390625f);

            hotkeysEnabled = HotkeyManager.Instance.HotkeysEnabled;
            if (hotkeysEnabled) HotkeyManager.Instance.DisableHotkeysAndRig();
        }

        /// <summary>
        /// Callbacks run after the dialog has closed, so a callback that opens another dialog
        /// keeps it open, with its own callbacks and the hotkey state this dialog restored.
        /// </summary>
        void OnOK()
        {
            // Copied to locals because RemoveButtonCallbacks nulls the fields before the callbacks
            // run.
            UnityAction ok = callbackOnOK;
            UnityAction<int> dropdownOk = dropdownCallbackOnOK;

            RemoveButtonCallbacks();
            CloseDialog();

            if (ok != null)
                ok();

            // Only one of the two callback kinds is set per open, so at most one of these branches
            // usually runs. The dropdown value is still readable after its panel is hidden.
            if (dropdownOk != null)
                dropdownOk(dropdown.value);
        }

        void OnCancel()
        {
            Debug.Log("OnCancel", this);
            UnityAction cancel = callbackOnCancel;
            UnityAction<int> dropdownCancel = dropdownCallbackOnCancel;

            RemoveButtonCallbacks();
            CloseDialog();

            if (cancel != null)
                cancel();

            if (dropdownCancel != null)
                dropdownCancel(dropdown.value);
        }

        void CloseDialog()
        {
            Debug.Log("CloseDialog. ConfirmDialog.");
            confirmDialogUI.SetActive(false);
            // Hotkeys are restored before the callbacks run, so a callback that opens a new dialog
            // records them as enabled.
            if (hotkeysEnabled) HotkeyManager.Instance.EnableHotkeysAndRig();
            ActivateMenus();
        }

        void DeactivateMenus()
        {
            wasStartMenuOpen = startMenuUI.MainMenu.activeSelf;
            wasPlayerMenuOpen = playerMenu.MenuIsOpen;
            startMenuUI.CloseMainMenu();
            playerMenu.Close();
        }

        void ActivateMenus()
        {
            if (wasStartMenuOpen)
            {
                startMenuUI.OpenMainMenu();

            }

            if (wasPlayerMenuOpen)
            {
                playerMenu.Open();

            }

            // Reopened once: a later dialog that closed no menu must not reopen them.
            wasStartMenuOpen = false;
            wasPlayerMenuOpen = false;
        }

        void RemoveButtonCallbacks()
        {
            callbackOnOK = null;
            callbackOnCancel = null;
            dropdownCallbackOnOK = null;
            dropdownCallbackOnCancel = null;
        }

        /// <summary>
        /// Hides both optional controls, so each Open method only has to show the one it uses.
        /// </summary>
        void ResetUIElements()
        {
            titleObject.text = " ";
            textObject.text = " ";

            toggleOption.gameObject.SetActive(false);

            dropdown.gameObject.SetActive(false);
        }

        void SetPanelAlpha(Color color, float alpha)
        {
            // The alpha argument replaces the inspector colour's alpha, while its RGB stays the
            // same.
            blockingPanel.gameObject.GetComponent<Image>().color = new Color(color.r, color.g, color.b, alpha);
        }
    }
}
