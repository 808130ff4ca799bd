/*
 * Links a TMP_InputField to player controls and an on-screen VR keyboard. Selecting the field
 * starts an editing session. The session can disable hotkeys and the rig and, when an XR device is
 * active, opens the KeyboardBehaviour a moment later and listens for its confirm and cancel. The
 * session ends on deselect, on keyboard confirm (which copies the keyboard text into the field),
 * on cancel, or when this component is disabled. Flags record what StartEditing changed, so
 * EndEditing reverses only that.
 */
using TMPro;
using UnityEngine;
using UnityEngine.XR;
using VRKB;

namespace Spaces {
    [RequireComponent(typeof(TMP_InputField))]
    public class SpacesInputFieldSettings : MonoBehaviour
    {
        [SerializeField] private bool _autoEnableXRKeyboard = true;
        [SerializeField] private bool _lockPlayer = true;

        private TMP_InputField _inputField;
        /// <summary>
        /// Fetched on first use and then cached; RequireComponent keeps a TMP_InputField on the
        /// same object.
        /// </summary>
        public TMP_InputField InputField => _inputField == null ? _inputField = GetComponent<TMP_InputField>() : _inputField;
        
        private bool _editing = false;

        private KeyboardBehaviour _vrKeyboard;
        /// <summary>
        /// The search includes inactive objects because the keyboard stays disabled until a session
        /// opens it.
        /// </summary>
        public KeyboardBehaviour VRKeyboard => _vrKeyboard == null
            ? _vrKeyboard = FindObjectOfType<KeyboardBehaviour>(true)
            : _vrKeyboard;

        private bool _vrKeyboardActive = false;
        private bool _playerLocked = false;

        private void OnEnable()
        {
            InputField.onSelect.AddListener(OnInputFieldSelected);
            InputField.onDeselect.AddListener(OnInputFieldDeselect);
        }

        private void OnDisable()
        {
            // An open session is ended first so that hotkeys and the keyboard are restored when
            // the field is disabled mid-edit.
            if (_editing)
            {
                EndEditing();
            }
            InputField.onSelect.RemoveListener(OnInputFieldSelected);
            InputField.onDeselect.RemoveListener(OnInputFieldDeselect);
        }
        

        private void OnInputFieldSelected(string arg0)
        {
            StartEditing();
        }

        private void OnInputFieldDeselect(string arg0)
        {
            // Deselection is ignored while the VR keyboard is open; confirm or cancel ends that
            // session instead.
            if (_vrKeyboardActive) return;
            EndEditing();
        }

        private void StartEditing()
        {
            // Guards against a repeated selection locking the player again or adding the keyboard
            // listeners twice.
            if(_editing) return;
            _editing = true;
            if (_lockPlayer)
            {
                // _playerLocked records the lock, so changing _lockPlayer mid-session cannot leave
                // the disable and enable calls unmatched.
                _playerLocked = true;
                HotkeyManager.Instance.DisableHotkeysAndRig();
            }
            if(_autoEnableXRKeyboard && XRSettings.isDeviceActive)
            {
                // Opens after 0.01 s. DelayedKBOpen checks _editing, so a session that ends in
                // between does not open the keyboard.
                Invoke(nameof(DelayedKBOpen), 0.01f);
                _vrKeyboardActive = true;
                VRKeyboard.OnConfirm.AddListener(OnKBConfirm);
                VRKeyboard.OnCancel.AddListener(OnKBCancel);
            }
        }

        private void EndEditing()
        {
            if (!_editing) return;
            _editing = false;
            if (_playerLocked)
            {
                _playerLocked = false;
                HotkeyManager.Instance.EnableHotkeysAndRig();
            }
            if(_vrKeyboardActive)
            {
                _vrKeyboardActive = false;
                VRKeyboard.gameObject.SetActive(false);
                VRKeyboard.OnConfirm.RemoveListener(OnKBConfirm);
                VRKeyboard.OnCancel.RemoveListener(OnKBCancel);
            }
        }
        
        private void OnKBConfirm(string str)
        {
            InputField.text = str;
            EndEditing();
        }
        
        private void OnKBCancel(string str)
        {
            EndEditing();
        }

        private void DelayedKBOpen()
        {
            if (!_editing) return;
            VRKeyboard.gameObject.SetActive(true);
            VRKeyboard.Start();
            VRKeyboard.PlaceholderText = "";
            // The keyboard starts from the field's current text, or from an empty string when the
            // field has none.
            if (string.IsNullOrEmpty(InputField.text))
            {
                VRKeyboard.Text = "";
            }
            else
            {
                VRKeyboard.Text = InputField.text;
            }
        }
    }
}
