using Spaces;
using UnityEngine;

/// <summary>
/// Desktop counterpart of the body-lock solver on the start menu: while enabled, it keeps the
/// menu at a distance in front of the desktop rig's camera, facing the same way, after the
/// camera has moved in the frame.
/// </summary>
public class DesktopSolver : MonoBehaviour
{
    [SerializeField] private float distance = 1.25f;

    private void LateUpdate()
    {
        Transform cameraTransform = SpacesPlayerRig.Instance.MainCamera.transform;
        transform.position = cameraTransform.position + cameraTransform.forward * distance;
        transform.rotation = cameraTransform.rotation;
    }
}
