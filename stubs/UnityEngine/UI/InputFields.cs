// Stand-in for the Unity engine's legacy InputField (UnityEngine.UI) and the input field logic it
// shares with TMP_InputField: the field holds its text and focus and fires its events as Unity's do.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>What InputField and TMP_InputField share: text, focus, and their events.</summary>
    public abstract class InputFieldBase : Selectable, IPointerClickHandler
    {
        [SerializeField] protected string m_Text = "";
        bool focused;

        public virtual string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public bool isFocused => focused;

        protected abstract void RaiseValueChanged(string value);
        protected abstract void RaiseEndEdit(string value);
        protected abstract void RaiseSubmit(string value);
        protected abstract void RaiseSelect(string value);
        protected abstract void RaiseDeselect(string value);
        protected virtual void ShowText(string value) { }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        protected void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (m_Text == value) return;
            m_Text = value;
            ShowText(value);
            if (sendCallback) RaiseValueChanged(value);
        }

        /// <summary>Focuses the field (onSelect); Unity does it at the end of the frame, the stand-in at once.</summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || focused) return;
            focused = true;
            RaiseSelect(m_Text);
        }

        /// <summary>Leaves the field: onEndEdit, then onDeselect.</summary>
        public void DeactivateInputField()
        {
            if (!focused) return;
            focused = false;
            RaiseEndEdit(m_Text);
            RaiseDeselect(m_Text);
        }

        public virtual void Select() => ActivateInputField();

        /// <summary>What a user does at the keyboard: focus, the text typed (onValueChanged), then Enter (onEndEdit, onSubmit).</summary>
        public void TypeAndSubmit(string value)
        {
            ActivateInputField();
            SetText(value, true);
            focused = false;
            Submit(m_Text);
        }

        /// <summary>Enter in a focused field, which then loses focus: onEndEdit, then onSubmit (TMP sends onSubmit first).</summary>
        protected virtual void Submit(string value)
        {
            RaiseEndEdit(value);
            RaiseSubmit(value);
            RaiseDeselect(value);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        void OnDisable() => focused = false;
    }

    public class InputField : InputFieldBase
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class EndEditEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [SerializeField] ContentType m_ContentType;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] Text m_TextComponent;
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] EndEditEvent m_OnEndEdit = new EndEditEvent();
        [SerializeField] SubmitEvent m_OnSubmit = new SubmitEvent();

        public ContentType contentType { get => m_ContentType; set => m_ContentType = value; }
        public Graphic placeholder { get => m_Placeholder; set => m_Placeholder = value; }
        public Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public EndEditEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }

        protected override void RaiseValueChanged(string value) => m_OnValueChanged.Invoke(value);
        protected override void RaiseEndEdit(string value) => m_OnEndEdit.Invoke(value);
        protected override void RaiseSubmit(string value) => m_OnSubmit.Invoke(value);
        protected override void RaiseSelect(string value) { }
        protected override void RaiseDeselect(string value) { }
        protected override void ShowText(string value) { if (m_TextComponent != null) m_TextComponent.text = value; }
    }
}
