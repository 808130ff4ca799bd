/*
 * Moves this transform smoothly toward targetToFollow while the controller is touching or grabbing
 * something. It raises targetAcquired on first contact and on release of a grab, targetGrabbed
 * when a grab starts, and targetLost when contact ends.
 */
using UnityEngine;
using Pritatec;

/// <summary>
/// Get hand position and rotation from VR hands controllers. 
/// </summary>
public class DesktopAvatarIKTarget : MonoBehaviour
{

    public Transform targetToFollow;
    public SYLERIX_Controller controller = null;
    public float followSpeed = 1f;
    public event System.Action targetLost;
    public event System.Action targetAcquired;
    public event System.Action targetGrabbed;

    private bool isFollowing = false;
    private uint lost = 5;
    private bool grabbed = false;

    private void Update()
    {
        if (controller != null)
        {
            if (controller.touchedInteractable != null || controller.grabbedBaseGrabbable != null)
            {
                // With no target, contact changes nothing: no events fire and no state changes.
                if (targetToFollow != null)
                {
                    if(isFollowing == false)
                    {
                        targetAcquired?.Invoke();
                    }

                    if(controller.grabbedBaseGrabbable != null && grabbed == false)
                    {
                        grabbed = true;
                        targetGrabbed?.Invoke();
                    } else if (controller.grabbedBaseGrabbable == null && grabbed == true)
                    {
                        grabbed = false;
                        targetAcquired?.Invoke();
                    }

                    isFollowing = true;
                    lost = 1;
                    // Moves the fraction followSpeed*deltaTime of the remaining gap each frame. At
                    // speed 1 and 60 fps that is about 1.7%. Products above 1 are clamped by Lerp,
                    // which snaps to the target.
                    transform.position = Vector3.Lerp(transform.position, targetToFollow.position, followSpeed * Time.deltaTime);
                    transform.rotation = Quaternion.Slerp(transform.rotation, targetToFollow.rotation, followSpeed * Time.deltaTime);
                }
            } else
            {
                if (isFollowing)
                {
                    // lost is reset to 1 on every frame of contact, so the first frame without
                    // contact ends following. Because lost is unsigned, the <= 0 test only matches
                    // 0.
                    lost--;
                    if(lost  <= 0)
                    {
                        lost = 0;
                        isFollowing = false;
                        grabbed = false;
                        targetLost?.Invoke();
                    }
                }


            }
        }
    }
}
