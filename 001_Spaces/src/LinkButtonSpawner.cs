/*
 * Subscribes to the room-load event; on each load it swaps the first child of every active
 * LinkButton for a VR or UI prefab instance chosen by the button's type. It then copies the link,
 * colors and label from the LinkButton into that instance.
 */
using Melritec.Spaces;
using Spaces;
using UnityEngine;

public class LinkButtonSpawner : MonoBehaviour
{
    [SerializeField]
    GameObject VRButtonPrefab;
    [SerializeField]
    GameObject UIButtonPrefab;

    // Start is called before the first frame update
    void Start()
    {
        // Subscribes to the first RoomController found, so SpawnButtons runs on every room load.
        FindObjectOfType<RoomController>().OnRoomLoaded += SpawnButtons;
    }

    void SpawnButtons(string roomName)
    {
        LinkButton[] buttons = FindObjectsOfType<LinkButton>();

        if(buttons == null || buttons.Length == 0)
        {
            return;
        }

        foreach (LinkButton button in buttons)
        {
            if(button.type == LinkButton.ButtonType.VR)
            {
                GameObject spawned = Instantiate(VRButtonPrefab, button.transform.position, button.transform.rotation);
                // SetParent appends the instance as the last child, so GetChild(0) on the next
                // line is the first pre-existing child; Destroy removes it at the end of the
                // frame.
                spawned.transform.SetParent(button.transform);
                Destroy(button.transform.GetChild(0).gameObject);
                InitValues(spawned, button);
            }
            else
            {
                GameObject spawned = Instantiate(UIButtonPrefab, button.transform.position, button.transform.rotation);
                spawned.transform.SetParent(button.transform);
                // SetParent keeps world scale by default, so the UI instance is reset to unit
                // local scale; the VR instance keeps its world scale.
                spawned.transform.localScale = Vector3.one;
                Destroy(button.transform.GetChild(0).gameObject);
                InitValues(spawned, button);
            }
        }
    }

    /// <summary>
    /// The prefab must carry OpenLink. The VR branch colors the prefab's first child sprite, while
    /// the UI branch also shows or hides the background image and label.
    /// </summary>
    void InitValues(GameObject go, LinkButton content)
    {
        OpenLink ol = go.GetComponent<OpenLink>();
        ol.url = content.url;
        
        if (ol.TryGetComponent(out VRLinkButton vr))
        {
            vr.transform.GetChild(0).GetComponent<SpriteRenderer>().color = content.backgroundColor;
            vr.label.text = content.label;
            vr.label.color = content.labelColor;
        }
        else if(ol.TryGetComponent(out UILinkButton ui))
        {
            ui.buttonImage.color = content.backgroundColor;
            ui.buttonImage.enabled = content.useBackground;
            ui.label.text = content.label;
            ui.label.color = content.labelColor;
            ui.label.enabled = content.useLabel;

        }
    }
}
