/*
 * Each frame, places this object on the sphere collider's surface at the point facing the target,
 * and rotates it to look along that direction.
 */
using UnityEngine;

public class HandTargetPositioner : MonoBehaviour
{
    public GameObject target; // Reference to the target object (VR hand)
    public SphereCollider sphereCollider; // Reference to the sphere collider

    private void Update()
    {
        PositionHandTargetOnSphere();
    }

    private void PositionHandTargetOnSphere()
    {
        if (sphereCollider == null || target == null) return;

        Vector3 directionToTarget = target.transform.position - sphereCollider.transform.position;
        directionToTarget.Normalize();

        // Only the local x scale is used. With radius 0.5 and scale 2, the object sits 1 unit from
        // the center.
        float adjustedRadius = sphereCollider.radius * sphereCollider.transform.localScale.x;
        Vector3 offsetFromCenter = directionToTarget * adjustedRadius;

        Vector3 newPosition = sphereCollider.transform.position + offsetFromCenter;
        transform.position = newPosition;
        transform.rotation = Quaternion.LookRotation(directionToTarget);
    }
}
