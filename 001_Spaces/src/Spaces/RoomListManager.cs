/*
 * Rebuilds a UI list with one RoomButton per content entry from the ContentListManager singleton.
 * OnEnable subscribes to its update event and rebuilds at once. Each rebuild destroys the old
 * buttons, then creates fresh ones from RoomButtonPrefab and wires each button's click to the
 * room-entering popup.
 */
using Melritec.Spaces.Platform;
using UnityEngine;
using UnityEngine.UI;

namespace Spaces
{
    public class RoomListManager : MonoBehaviour
    {
        public GameObject RoomButtonPrefab;

        public void OnEnable()
        {
            if (ContentListManager.instance != null)
            {
                ContentListManager.instance.OnContentListUpdate += UpdateButtonList;
            }
            UpdateButtonList();
        }

        public void OnDisable()
        {
            if (ContentListManager.instance != null)
            {
                ContentListManager.instance.OnContentListUpdate -= UpdateButtonList;
            }
            global::WorkspaceController.OnWorkspacesListUpdated -= UpdateButtonList;
        }

        public void UpdateButtonList()
        {
            Debug.Log("UpdateButtonList");

            LayoutRebuilder.MarkLayoutForRebuild(GetComponent<RectTransform>());

            // Old buttons are removed before the manager check, so with no manager the list ends
            // up empty.
            RoomButton[] existingRoomButtons = gameObject.GetComponentsInChildren<RoomButton>();
            foreach (RoomButton button in existingRoomButtons)
            {
                Destroy(button.gameObject);
            }

            if (ContentListManager.instance == null)
                return;

            foreach (SpacesPlatformClient.Content content in ContentListManager.instance.GetContentList())
            {
                GameObject buttonObj = Instantiate(RoomButtonPrefab, this.transform);
                RoomButton button = buttonObj.GetComponent<RoomButton>();
                // The lambda captures this iteration's content and button, so each button opens
                // the popup for its own entry and thumbnail. The loadMode cast keeps the
                // underlying number, so both sets of values must line up.
                button.SetRoom(content.locationName, content.description, content.assetBundleName, content.singleUserOnly, (global::AssetBundleLoader.LoadMode)content.loadMode, () => { RoomEnteringPopup.Instance.Show(content, button.Thumbnail); });

                global::AssetBundlePreview assetBundlePreview = buttonObj.GetComponentInChildren<global::AssetBundlePreview>();
                // The preview is keyed by the same asset bundle name that was passed to SetRoom.
                assetBundlePreview.SetIdentifier(content.assetBundleName);
            }
            LayoutRebuilder.MarkLayoutForRebuild(GetComponent<RectTransform>());
        }
    }
}
