/*
 * Copies source's rotation onto target every frame while no avatar is assigned. In world mode,
 * Awake records target's rotation relative to source and Update reapplies that offset, so target
 * keeps its starting offset as source turns. In local mode, target takes source's local rotation,
 * either directly or with its Euler axes remapped.
 */
using UnityEngine;
using static Melritec.Spaces.Platform.SpacesPlatformClient;

public class RotationCopyTest : MonoBehaviour{

    Quaternion sourceStartRot = Quaternion.identity, targetStartRot = Quaternion.identity; 
    Quaternion diff = Quaternion.identity; 
    public Vector3 offset = Vector3.zero;
    [SerializeField] RPM_HandAnimationTransfer handAnimTransfer;
    [SerializeField] GameObject avatar;
    [SerializeField] private bool applyWorldRotation = true;
    [SerializeField] private bool convert = true;
    public Transform source, target;

    void Awake()
    {
        sourceStartRot = source.localRotation;
        targetStartRot = target.localRotation;

        if (applyWorldRotation)
        {
            diff = Quaternion.Inverse(source.rotation) * target.rotation;
        }
        else
        {
            diff = Quaternion.Inverse(source.localRotation) * target.localRotation;
        }
    }

    void Start()
    {

    }

    void Update(){
        if (avatar == null)
        {
            TransferRot();
        }
    }

    void TransferRot()
    {
        if (applyWorldRotation)
        {
            target.rotation = source.rotation * diff;
        }
        else
        {
            Quaternion localRot = Quaternion.identity;
            // Remap example: a source local Euler of (10, 20, 30) gives Euler(-30, -10, 20).
            if (convert)
                localRot = Quaternion.Euler(-source.localRotation.eulerAngles.z, -source.localRotation.eulerAngles.x, source.localRotation.eulerAngles.y);
            else
                localRot = source.localRotation;
            target.localRotation = localRot;
        }
    }
}
