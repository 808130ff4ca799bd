using UnityEngine;

/// <summary>
/// Marker for the hand animation transfer of a Ready Player Me avatar; the joint copying itself is
/// done by TransferJointRotation.
/// </summary>
public class RPM_HandAnimationTransfer : MonoBehaviour
{
}
