/*
 * Holds one Transform reference, parent, set in the inspector.
 */
using ReadyPlayerMe;
using UnityEngine;

public class ScreenSharingPreviewController : MonoBehaviour
{
    public Transform parent;
}
