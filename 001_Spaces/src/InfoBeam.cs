/*
 * Casts a ray along the object's forward axis each frame and stretches a beam's z scale to the hit
 * distance. It calls ShowInfo on an InfoObject found on the hit collider or its parents, and can
 * hide the beam and dot when nothing relevant is hit.
 */
using UnityEngine;

public class InfoBeam : MonoBehaviour
{
    [SerializeField]
    private Transform LaserBeamTransform = null;
    [SerializeField]
    private Transform LaserBeam = null;
    [SerializeField]
    private Transform LaserBeamDot = null;
    [SerializeField]
    private bool hideWhenNotAimingAtObject = false;
    [SerializeField]
    private LayerMask raycastLayerMask;

    private Vector3 scale = new Vector3();

    // Update is called once per frame
    protected void Update()
    {
        Ray ray = new Ray(transform.position, transform.forward);

        // All of the beam logic is skipped unless all three transforms are assigned.
        if (LaserBeamTransform && LaserBeam && LaserBeamDot)
        {
            // This is both the ray range and the beam length when nothing is hit and hiding is
            // off.
            float distance = 10000;
            if (Physics.Raycast(ray, out RaycastHit hit, distance, raycastLayerMask))
            {
                distance = Vector3.Distance(hit.point, transform.position);
                InfoObject info = hit.collider.gameObject.GetComponentInParent<InfoObject>();
                if(info != null)
                {
                    info.ShowInfo();
                }
                else if (hideWhenNotAimingAtObject)
                {
                    // Zero is the hide signal; below, the beam and dot are active only for a
                    // nonzero distance.
                    distance = 0;
                }
            }
            else if (hideWhenNotAimingAtObject)
            {
                distance = 0;
            }

            scale.x = LaserBeamTransform.localScale.x;
            scale.y = LaserBeamTransform.localScale.y;
            scale.z = distance;

            LaserBeamTransform.localScale = scale;
            LaserBeam.gameObject.SetActive(distance != 0);
            LaserBeamDot.gameObject.SetActive(distance != 0);
        }
    }
}
