/*
 * Shows one room entry in a list and wires its click action: SetRoom fills the label, description
 * and multi-user icon and stores the bundle name and load mode that OnJoinedSession later uses to
 * enter a room.
 */
using TMPro;
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.Events;
using Melritec.Spaces.Platform;
using Spaces;

public class RoomButton : MonoBehaviour
{
    public TextMeshProUGUI labelText;
    public TextMeshProUGUI descriptionText;
    [SerializeField] private Image thumbnail;
    [SerializeField] private GameObject multiModeIcon;
    [SerializeField] private string assetBundleName;
    [SerializeField] private string title;
    [SerializeField] private AssetBundleLoader.LoadMode loadMode;
    [SerializeField] private string workspaceIdentifier;
    [SerializeField] private Spaces_UI_Button button;

    public Image Thumbnail { get { return thumbnail; } }
    public void OnJoinedSession(string sessionCode)
    {
        // The room name is the bundle name, a dash and the session code, so "gallery" with code
        // "AB12" gives "gallery-AB12": the same bundle gets a different room name for each session
        // code.
        RoomController.instance.EnterRoom(assetBundleName + "-" + sessionCode, assetBundleName, loadMode, true);
    }

    public void SetRoom(string title, string description, string assetBundleName, bool singleUserOnly, AssetBundleLoader.LoadMode assetBundleLoadMode, UnityAction buttonClick)
    {
        labelText.text = title;
        descriptionText.text = description;
        this.assetBundleName = assetBundleName;
        this.title = title;
        loadMode = assetBundleLoadMode;
        // The icon shows only when the room is not single-user.
        multiModeIcon.SetActive(!singleUserOnly);
        // Clearing first means a reused button runs only the latest action instead of stacking
        // every action it was ever given.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(buttonClick);
    }
}
