/*
 * Shows one platform template as a selectable tile. SetupTemplateButtons stores the template,
 * shows its name and an optional thumbnail, and wires the click to the given action. Select
 * switches the border between two colors and raises OnSelected only when selecting, which is how
 * the dialog learns which template was picked.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Melritec.Spaces.Platform;
using SpacesPlatformClient = Melritec.Spaces.Platform.SpacesPlatformClient;

namespace Spaces.Workspace.UI
{
    public class TemplateButton : MonoBehaviour
    {
        private SpacesPlatformClient.Template template;

        [Header("Template fields")]
        [SerializeField] private Button templateButton;
        [SerializeField] private Image thumbnail;
        [SerializeField] private TMP_Text nameText;

        [Header("Selection fields")]
        [SerializeField] private Image border;
        [SerializeField] private Color selectedColor = new Color(245, 245, 184);
        [SerializeField] private Color defaultColor = new Color(25, 30, 35);


        private bool isSelected;

        public event Action<TemplateButton> OnSelected;

        public SpacesPlatformClient.Template Template => template;
        public string TemplateName => template.name;
        public string AssetBundleID => template.asset_bundle_identifier;
        public string Description => template.description;
        public bool IsSelected => isSelected;


        private void Awake()
        {
            // Starts unselected with the default border. Select raises OnSelected only for true,
            // so nothing is raised here.
            Select(false);
        }

        /// <summary>
        /// The thumbnail is replaced only when a sprite is passed; otherwise the prefab's image
        /// stays.
        /// </summary>
        public void SetupTemplateButtons(SpacesPlatformClient.Template template, UnityAction OnSelection, Sprite thumbnail = null)
        {
            this.template = template;
            nameText.text = template.name;
            if (thumbnail != null)
            {
                this.thumbnail.sprite = thumbnail;
            }
            templateButton.onClick.AddListener(OnSelection);
        }

        public void Select(bool isSelected)
        {
            this.isSelected = isSelected;
            border.color = isSelected ? selectedColor : defaultColor;
            if (isSelected)
                OnSelected?.Invoke(this);
        }
    }
}
