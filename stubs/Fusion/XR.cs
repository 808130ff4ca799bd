// Stand-in for Photon's Fusion XR add-ons (Fusion.XR.Shared, Fusion.XR.Shared.Rig, Fusion.XR.Zone):
// waiting for state authority, the hardware rig and hands, the network rig that a player object
// carries (it follows the local hardware rig, or the pose its player sent), and voice zones.
using System.Threading.Tasks;
using UnityEngine;

namespace Fusion.XR.Shared
{
    public static class NetworkObjectExtensions
    {
        /// <summary>Requests state authority and completes with whether it is held within maxWaitTime seconds.</summary>
        public static Task<bool> WaitForStateAuthority(this NetworkObject o, float maxWaitTime = 8)
        {
            return StandIn.Network.WaitForStateAuthority(o, maxWaitTime);
        }
    }
}

namespace Fusion.XR.Shared.Rig
{
    /// <summary>The local (non-networked) rig whose head and hands a networked rig follows.</summary>
    public class HardwareRig : MonoBehaviour
    {
        public Transform headset;
        public HardwareHand leftHand;
        public HardwareHand rightHand;
    }

    /// <summary>A hand of the hardware rig.</summary>
    public class HardwareHand : MonoBehaviour
    {
    }

    /// <summary>
    /// A rig's pose: the root in world space, the head and hands relative to the root (rotations as
    /// Euler angles).
    /// </summary>
    public struct RigPose
    {
        public Vector3 position;
        public Vector3 rotation;
        public Vector3 headPosition;
        public Vector3 headRotation;
        public Vector3 leftHandPosition;
        public Vector3 leftHandRotation;
        public Vector3 rightHandPosition;
        public Vector3 rightHandRotation;
    }

    /// <summary>
    /// The networked rig of a player object (its headset and hands are children of it): the local
    /// player's copy takes the pose of the active hardware rig each tick, its hands only where that
    /// rig has them; every copy puts the networked pose on the object, its headset and hands.
    /// </summary>
    public class NetworkRig : NetworkBehaviour
    {
        public Transform headset;
        public Transform leftHand;
        public Transform rightHand;

        [Networked(OnChanged = nameof(PoseChanged))]
        public RigPose Pose { get; set; }

        HardwareRig hardwareRig;

        public override void FixedUpdateNetwork()
        {
            if (!HasInputAuthority) return;
            if (hardwareRig == null || !hardwareRig.isActiveAndEnabled) hardwareRig = FindObjectOfType<HardwareRig>();
            if (hardwareRig == null) return;
            Transform root = hardwareRig.transform;
            RigPose pose = Pose;
            pose.position = root.position;
            pose.rotation = root.eulerAngles;
            Relative(root, hardwareRig.headset, ref pose.headPosition, ref pose.headRotation);
            if (hardwareRig.leftHand != null) Relative(root, hardwareRig.leftHand.transform, ref pose.leftHandPosition, ref pose.leftHandRotation);
            if (hardwareRig.rightHand != null) Relative(root, hardwareRig.rightHand.transform, ref pose.rightHandPosition, ref pose.rightHandRotation);
            Pose = pose;
        }

        static void Relative(Transform root, Transform part, ref Vector3 position, ref Vector3 rotation)
        {
            position = root.InverseTransformPoint(part.position);
            rotation = (Quaternion.Inverse(root.rotation) * part.rotation).eulerAngles;
        }

        static void PoseChanged(Changed<NetworkRig> changed)
        {
            NetworkRig rig = changed.Behaviour;
            RigPose pose = rig.Pose;
            rig.transform.SetPositionAndRotation(pose.position, Quaternion.Euler(pose.rotation));
            rig.headset.localPosition = pose.headPosition;
            rig.headset.localEulerAngles = pose.headRotation;
            rig.leftHand.localPosition = pose.leftHandPosition;
            rig.leftHand.localEulerAngles = pose.leftHandRotation;
            rig.rightHand.localPosition = pose.rightHandPosition;
            rig.rightHand.localEulerAngles = pose.rightHandRotation;
        }
    }
}

namespace Fusion.XR.Zone
{
    /// <summary>A voice zone: players inside it talk in its Photon Voice interest group.</summary>
    public class Zone : MonoBehaviour
    {
        public byte PhotonVoiceInterestGroup;
        public float size;
    }
}
