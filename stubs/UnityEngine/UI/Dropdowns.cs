// Stand-in for the Unity engine's Dropdown (UnityEngine.UI) and the dropdown logic it shares with
// TMP_Dropdown: the options, the selected index and onValueChanged; the list is not drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>What Dropdown and TMP_Dropdown share: the selected index within the option count.</summary>
    public abstract class DropdownBase : Selectable
    {
        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [SerializeField] protected int m_Value;
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();

        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        protected abstract int OptionCount { get; }
        protected virtual void RefreshCaption() { }

        public int value
        {
            get => m_Value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int input, bool sendCallback)
        {
            if (Application.isPlaying && (input == m_Value || OptionCount == 0)) return;
            m_Value = Mathf.Clamp(input, 0, OptionCount - 1);
            RefreshCaption();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }


        /// <summary>Opens the list; the stand-in draws none (the host's select command picks an option).</summary>
        public void Show() { }
        /// <summary>
        /// Hide does nothing here as well; in Unity it closes and destroys the shown list.
        /// </summary>
        public void Hide() { }

        protected void ClampAfterOptionsChanged()
        {
            if (OptionCount == 0) m_Value = 0;
            else if (m_Value >= OptionCount) m_Value = OptionCount - 1;
            RefreshCaption();
        }
    }

    public class Dropdown : DropdownBase
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            [SerializeField] Sprite m_Image;

            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }

            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public OptionData(Sprite image) { m_Image = image; }
            public OptionData(string text, Sprite image) { m_Text = text; m_Image = image; }
        }

        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] Text m_CaptionText;

        public List<OptionData> options { get => m_Options; set { m_Options = value; ClampAfterOptionsChanged(); } }

        protected override int OptionCount => m_Options.Count;

        protected override void RefreshCaption()
        {
            // Only the text reaches the caption; Unity's Dropdown also sets a caption image from
            // the option's sprite, which this stub has no field for.
            if (m_CaptionText != null) m_CaptionText.text = m_Value < m_Options.Count ? m_Options[m_Value].text ?? "" : "";
        }

        public void AddOptions(List<OptionData> options) { m_Options.AddRange(options); RefreshCaption(); }
        public void AddOptions(List<string> options) { foreach (string o in options) m_Options.Add(new OptionData(o)); RefreshCaption(); }
        public void ClearOptions() { m_Options.Clear(); m_Value = 0; RefreshCaption(); }
    }
}
