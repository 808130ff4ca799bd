/*
 * Finds hand, head and toe bones by name among this object's descendants and caches them so
 * callers can scale or attach to them. Each getter searches with FindChildRecursive only while its
 * cached field is null, then returns the cached Transform.
 */
using ReadyPlayerMe.Core;
using UnityEngine;

/// <summary>
/// All has references needed to get around in the avatar hierarchy.
/// </summary>
public class RPM_AvatarRigReferences : MonoBehaviour
{
    /// <summary>
    /// Each name is what a getter searches for, and it pairs with the Transform field below that
    /// caches the match.
    /// </summary>
    const string leftHandName = "LeftHand";
    Transform leftHand;

    const string rightHandName = "RightHand";
    Transform rightHand;

    const string headName = "Head";
    Transform head;

    const string rightToeName = "RightToeBase";
    Transform rightToe;
    const string leftToeName = "LeftToeBase";
    Transform leftToe;

    public Transform GetLeftHand
    {
        get
        {
            // Unity's null check also treats a destroyed cached bone as null, so that case
            // triggers a fresh search.
            if (leftHand == null)
            {
                leftHand = transform.FindChildRecursive(leftHandName);
            }
            return leftHand;
        }
    }

    public Transform GetRightHand
    {
        get
        {
            if (rightHand == null)
            {
                rightHand = transform.FindChildRecursive(rightHandName);
            }
            return rightHand;
        }
    }
    public Transform GetHead
    {
        get
        {
            if (head == null)
            {
                head = transform.FindChildRecursive(headName);
            }
            return head;
        }
    }
    public Transform GetRightToe
    {
        get
        {
            if (rightToe == null)
            {
                rightToe = transform.FindChildRecursive(rightToeName);
            }
            return rightToe;
        }
    }
    public Transform GetLeftToe
    {
        get
        {
            if (leftToe == null)
            {
                leftToe = transform.FindChildRecursive(leftToeName);
            }
            return leftToe;
        }
    }
}
