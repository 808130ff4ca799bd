/*
 * Shows one workspace as a row in a list. Setup stores the workspace, fills in the name,
 * description and owner, wires the row's button to the given action, and passes the asset bundle
 * identifier to a child AssetBundlePreview.
 */
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Events;
using Melritec.Spaces.Platform;
using SpacesPlatformClient = Melritec.Spaces.Platform.SpacesPlatformClient;

namespace Spaces.Workspace.UI
{
    public class WorkspaceListEntry : MonoBehaviour
    {
        private SpacesPlatformClient.Workspace workspace;

        [Header("Workspace Info")]
        [SerializeField] private Image workspaceThumbnail;
        [SerializeField] private TMP_Text nameText;
        [SerializeField] private TMP_Text descriptionText;
        [SerializeField] private TMP_Text ownerText;

        [Header("Buttons")]
        [SerializeField] private Button openWorkSpacePopupButton;

        /// <summary>
        /// These accessors read the stored workspace, so Setup has to run before they are used.
        /// </summary>
        public SpacesPlatformClient.Workspace Workspace => workspace;
        public Image WorkspaceThumbnail => workspaceThumbnail;
        public string WorkspaceID => workspace.identifier;
        public string WorkspaceAssetID => workspace.asset_bundle_identifier;

        public void Setup(SpacesPlatformClient.Workspace workspace, UnityAction OnOpenWorkSpacePopup)
        {
            this.workspace = workspace;

            nameText.text = workspace.name;
            descriptionText.text = workspace.description;

            // The owner line needs a non-empty unique username. For example, username "User" with
            // unique name "user_1" shows "User (user_1)"; otherwise a placeholder is shown.
            if (workspace.owner_unique_username != null && workspace.owner_unique_username != "")
            {
                ownerText.text = workspace.owner_username + " (" + workspace.owner_unique_username + ")";
            }
            else
            {
                ownerText.text = " - missing owner -";
            }

            openWorkSpacePopupButton.onClick.AddListener(OnOpenWorkSpacePopup);

            // Needs an AssetBundlePreview on this object or on a child, since
            // GetComponentInChildren searches both.
            GetComponentInChildren<AssetBundlePreview>().SetIdentifier(workspace.asset_bundle_identifier);
        }
    }
}
