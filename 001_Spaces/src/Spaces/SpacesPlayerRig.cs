/*
 * Base for the player rigs. It holds the serialized root, camera, head and hardware rig
 * references. Callers can turn or move the rig through its root while the viewer's head, taken
 * from the camera position, stays where it is.
 */
using Fusion.XR.Shared.Rig;
using Melritec;
using UnityEngine;

namespace Spaces
{
    [DefaultExecutionOrder(-10000)]
    public abstract class SpacesPlayerRig : SceneSingleton<SpacesPlayerRig>
    {
        [SerializeField]
        private Transform _root;
        [SerializeField]
        private Camera _camera;

        [Tooltip("Either VR Headset position, or a fixed position on 2D platforms")]
        [SerializeField]
        private Transform _head;

        [SerializeField]
        private HardwareRig _hardwareRig;

        public abstract SpacesPlayerRigType RigType { get; }

        public Transform Root => _root;
        public Transform Head => _head;
        public Camera MainCamera => _camera;
        public HardwareRig HardwareRig => _hardwareRig;

        public Quaternion Rotation
        {
            get
            {
                return _root.rotation;
            }
            set
            {
                // Pivots around the head. For example, with the head 1 m in front of the root, a
                // 180° turn would put it 1 m behind, so the root is shifted 2 m forward to bring
                // the head back.
                var prevHeadPos = HeadPosition;
                _root.rotation = value;
                _root.position += prevHeadPos - HeadPosition;
            }
        }

        public Vector3 HeadPosition => _camera.transform.position;

        public Vector3 PositionOnGround
        {
            get
            {
                // Drops the head onto the root's local floor plane, so on a tilted root the ground
                // point follows that tilt.
                var localHeadPos = _root.InverseTransformPoint(HeadPosition);
                localHeadPos.y = 0;
                return _root.TransformPoint(localHeadPos);
            } 
            set
            {
                _root.position += (value - PositionOnGround);
            }
        }
    }
}
