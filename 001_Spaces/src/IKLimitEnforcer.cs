/*
 * After each ArmIK solver update, applies this bone's RotationLimit by hand. It then blends from
 * the unlimited to the limited rotation by limitStrength.
 */
using UnityEngine;
using RootMotion.FinalIK;

[RequireComponent(typeof(RotationLimit))]
public class IKLimitEnforcer : MonoBehaviour
{
    public float limitStrength = 1f;

    private RotationLimit rotationLimit;
    private ArmIK ik;

    void Start()
    {
        rotationLimit = GetComponent<RotationLimit>();
        ik = GetComponentInParent<ArmIK>();
        // Disabled so the limit acts only through ApplyLimit, after the IK solve.
        rotationLimit.enabled = false;
    }

    void OnEnable()
    {
        if (rotationLimit == null || ik == null)
        {
            // OnEnable runs before Start, so the references are fetched here before subscribing.
            Start();
        }
        ik.GetIKSolver().OnPostUpdate += ApplyLimit;
    }

    void OnDisable()
    {
        if (ik != null)
        {
            ik.GetIKSolver().OnPostUpdate -= ApplyLimit;
        }
    }

    void ApplyLimit()
    {
        if (limitStrength <= 0f) return;

        Quaternion originalRotation = transform.rotation;
        rotationLimit.Apply();
        Quaternion limitedRotation = transform.rotation;

        // Slerp clamps t. A strength of 0.5 gives the halfway rotation, and values above 1 act
        // like 1.
        transform.rotation = Quaternion.Slerp(originalRotation, limitedRotation, limitStrength);
    }
}
