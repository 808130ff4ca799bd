// Stand-in for the Unity engine's legacy pose driver (UnityEngine.SpatialTracking): it holds which
// pose drives its transform and how; no device is read.
namespace UnityEngine.SpatialTracking
{
    public class TrackedPoseDriver : MonoBehaviour
    {
        public enum TrackedPose { LeftEye = 0, RightEye = 1, Center = 2, Head = 3, LeftPose = 4, RightPose = 5, ColorCamera = 6 }
        public enum TrackingType { RotationAndPosition = 0, RotationOnly = 1, PositionOnly = 2 }

        [SerializeField] TrackedPose m_PoseSource = TrackedPose.Center;
        [SerializeField] TrackingType m_TrackingType;

        public TrackedPose poseSource { get => m_PoseSource; set => m_PoseSource = value; }
        public TrackingType trackingType { get => m_TrackingType; set => m_TrackingType = value; }
    }
}
