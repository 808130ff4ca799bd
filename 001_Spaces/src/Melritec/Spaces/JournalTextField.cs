using TMPro;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// A text entry of the journal. It keeps the entry's stored text, which JournalController
    /// saves; the input field in its children is written separately. Focusing and leaving the
    /// field tell the JournalController, which switches hotkeys or the VR keyboard.
    /// </summary>
    public class JournalTextField : JournalEntry
    {
        [SerializeField]
        private TMP_InputField inputField;

        private string text;

        private void Awake()
        {
            text = inputField.text;
        }

        private void OnEnable()
        {
            inputField.onSelect.AddListener(OnSelect);
            inputField.onDeselect.AddListener(OnDeselect);
        }

        private void OnDisable()
        {
            inputField.onSelect.RemoveListener(OnSelect);
            inputField.onDeselect.RemoveListener(OnDeselect);
        }

        private void OnSelect(string value)
        {
            JournalController.Instance.OnTextFieldFocusStart(this);
        }

        private void OnDeselect(string value)
        {
            JournalController.Instance.OnTextFieldFocusEnd(this);
        }

        public string GetText()
        {
            return text;
        }

        public void SetText(string text)
        {
            this.text = text;
        }
    }
}
