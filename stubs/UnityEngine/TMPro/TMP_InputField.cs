// Stand-in for TextMesh Pro's input field (TMPro): text, focus and events, with TMP's extra
// events (onSelect, onDeselect, onTouchScreenKeyboardStatusChanged).
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : InputFieldBase
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SelectionEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class TouchScreenKeyboardEvent : UnityEvent<TouchScreenKeyboard.Status>
        {
        }

        [SerializeField] ContentType m_ContentType;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] TMP_Text m_TextComponent;
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] SelectionEvent m_OnDeselect = new SelectionEvent();
        [SerializeField] TouchScreenKeyboardEvent m_OnTouchScreenKeyboardStatusChanged = new TouchScreenKeyboardEvent();

        /// <summary>
        /// Setting the content type only stores it; in TextMesh Pro the setter also sets the line
        /// type, input type, keyboard type and character validation to match.
        /// </summary>
        public ContentType contentType { get => m_ContentType; set => m_ContentType = value; }
        /// <summary>
        /// Nothing in this class shows or hides the placeholder; the real field enables it while
        /// the text is empty and hides it otherwise.
        /// </summary>
        public Graphic placeholder { get => m_Placeholder; set => m_Placeholder = value; }
        public TMP_Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }
        public SelectionEvent onDeselect { get => m_OnDeselect; set => m_OnDeselect = value; }
        public TouchScreenKeyboardEvent onTouchScreenKeyboardStatusChanged { get => m_OnTouchScreenKeyboardStatusChanged; set => m_OnTouchScreenKeyboardStatusChanged = value; }

        /// <summary>The stand-in has no caret to move.</summary>
        public void MoveToEndOfLine(bool shift, bool ctrl) { }

        protected override void Submit(string value)
        {
            RaiseSubmit(value);
            RaiseEndEdit(value);
            RaiseDeselect(value);
        }

        protected override void RaiseValueChanged(string value) => m_OnValueChanged.Invoke(value);
        protected override void RaiseEndEdit(string value) => m_OnEndEdit.Invoke(value);
        protected override void RaiseSubmit(string value) => m_OnSubmit.Invoke(value);
        protected override void RaiseSelect(string value) => m_OnSelect.Invoke(value);
        protected override void RaiseDeselect(string value) => m_OnDeselect.Invoke(value);
        /// <summary>
        /// The value is shown exactly as given, whatever the content type; the real field displays
        /// asterisks for a Password or Pin field.
        /// </summary>
        protected override void ShowText(string value) { if (m_TextComponent != null) m_TextComponent.text = value; }
    }
}
