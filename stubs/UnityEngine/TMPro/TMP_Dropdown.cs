// Stand-in for TextMesh Pro's dropdown (TMPro): the options, the selected index and its event.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : DropdownBase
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
        [SerializeField] TMP_Text m_CaptionText;

        public List<OptionData> options { get => m_Options; set { m_Options = value; ClampAfterOptionsChanged(); } }

        protected override int OptionCount => m_Options.Count;

        protected override void RefreshCaption()
        {
            // The caption shows only the option's text; the real TMP_Dropdown also puts the
            // option's sprite into a caption image, which this stub lacks.
            if (m_CaptionText != null) m_CaptionText.text = m_Value < m_Options.Count ? m_Options[m_Value].text ?? "" : "";
        }

        public void AddOptions(List<OptionData> options) { m_Options.AddRange(options); RefreshCaption(); }
        public void AddOptions(List<string> options) { foreach (string o in options) m_Options.Add(new OptionData(o)); RefreshCaption(); }
        public void AddOptions(List<Sprite> options) { foreach (Sprite o in options) m_Options.Add(new OptionData(o)); RefreshCaption(); }
        public void ClearOptions() { m_Options.Clear(); m_Value = 0; RefreshCaption(); }
    }
}
