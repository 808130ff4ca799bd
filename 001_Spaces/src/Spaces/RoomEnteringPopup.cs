using Melritec.Spaces.Platform;
using Spaces.Workspace.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Spaces
{
    /// <summary>
    /// Details of a location or workspace picked in the main menu (name, description, thumbnail)
    /// with the button that enters it. For a workspace its owner also gets the buttons that open the
    /// edit, access and invite-code pages of the workspace window.
    /// </summary>
    public class RoomEnteringPopup : MonoBehaviour
    {
        private static RoomEnteringPopup instance;
        /// <summary>
        /// Found also while the popup is hidden, since the main menu deactivates it with its pages.
        /// </summary>
        public static RoomEnteringPopup Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = FindObjectOfType<RoomEnteringPopup>(true);
                }
                return instance;
            }
        }

        public TMP_Text roomName;
        public TMP_Text roomDescription;
        [SerializeField] private Image thumbnail;
        [SerializeField] private AssetBundlePreview thumbnailPreview;
        [SerializeField] private Button enterButton;
        [SerializeField] private Button closeButton;

        [Header("Workspace owner")]
        [SerializeField] private GameObject workspaceOwnerButtons;
        [SerializeField] private Button editButton;
        [SerializeField] private Button accessButton;
        [SerializeField] private Button inviteCodeButton;
        [SerializeField] private EditWorkspaceWindowController editWorkspaceWindow;

        private SpacesPlatformClient.Content content;
        private SpacesPlatformClient.Workspace workspace;

        private void Awake()
        {
            instance = this;
            enterButton.onClick.AddListener(Enter);
            closeButton.onClick.AddListener(Close);
            editButton.onClick.AddListener(OpenEditPage);
            accessButton.onClick.AddListener(OpenAccessPage);
            inviteCodeButton.onClick.AddListener(OpenInviteCodePage);
        }

        /// <summary>
        /// A location: Enter joins it, multi-user unless it is single-user only.
        /// </summary>
        public void Show(SpacesPlatformClient.Content content, Image image)
        {
            this.content = content;
            workspace = null;
            ShowDetails(content.locationName, content.description, image, content.assetBundleName);
            workspaceOwnerButtons.SetActive(false);
        }

        /// <summary>
        /// A workspace: Enter opens it for everybody who may join; only its owner may edit it.
        /// </summary>
        public void Show(SpacesPlatformClient.Workspace workspace, Image image)
        {
            content = null;
            this.workspace = workspace;
            ShowDetails(workspace.name, workspace.description, image, workspace.asset_bundle_identifier);
            workspaceOwnerButtons.SetActive(workspace.owner_uuid == LocalPlayer.LocalUserUuid);
        }

        public void Close()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Takes the sprite the calling row already loaded; without a row (an invite code) the
        /// thumbnail is fetched for the asset bundle.
        /// </summary>
        private void ShowDetails(string name, string description, Image image, string assetBundleIdentifier)
        {
            gameObject.SetActive(true);
            roomName.text = name;
            roomDescription.text = description;
            if (image != null)
            {
                thumbnail.sprite = image.sprite;
            }
            else
            {
                thumbnailPreview.SetIdentifier(assetBundleIdentifier);
            }
        }

        private void Enter()
        {
            if (workspace != null)
            {
                RoomController.instance.EnterWorkspace(workspace.identifier, workspace.asset_bundle_identifier, true);
            }
            else
            {
                RoomController.instance.EnterLocation(content.assetBundleName, !content.singleUserOnly);
            }
            Close();
        }

        private void OpenEditPage()
        {
            editWorkspaceWindow.gameObject.SetActive(true);
            editWorkspaceWindow.Setup_EditWorkspace(workspace);
        }

        /// <summary>
        /// The members come with the workspace's details from the platform.
        /// </summary>
        private void OpenAccessPage()
        {
            SpacesPlatformClient.instance.GetSingleWorkspaceInfo((SpacesPlatformClient.ApiMessage msg) =>
            {
                editWorkspaceWindow.gameObject.SetActive(true);
                editWorkspaceWindow.Setup_AccessWorkspace(msg.workspace, msg.app_users);
            }, null, workspace.identifier);
        }

        private void OpenInviteCodePage()
        {
            editWorkspaceWindow.gameObject.SetActive(true);
            editWorkspaceWindow.Setup_InviteCode(workspace);
        }
    }
}
