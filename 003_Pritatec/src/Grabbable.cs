using System.Collections.Generic;
using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// A free object that is picked up: while held it is kinematic and follows the hand, easing
    /// into its held pose over attachEaseInTime. On release it is thrown with the hand's velocity
    /// unless it stays kinematic. Snap fields hold it the same way. Objects with an
    /// IGrabbableDragOverHandler hear when it is carried over them and dropped there.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class Grabbable : BaseGrabbable
    {
        public enum GRAB_TYPE { NORMAL, HOLD }

        [Tooltip("NORMAL keeps the pose the object was grabbed in relative to the hand, HOLD moves it onto the hand's attach point.")]
        public GRAB_TYPE grabType = GRAB_TYPE.NORMAL;

        [Tooltip("Seconds the object takes to move into its held pose.")]
        public float attachEaseInTime = 0.15f;

        [Tooltip("Is the object thrown with the hand's velocity when it is released?")]
        public bool throwOnDetach = true;

        [Tooltip("Does the object stay kinematic after it was released?")]
        public bool StayKinematicAfterGrab;

        private Transform attachTarget;
        private Vector3 attachLocalPosition;
        private Quaternion attachLocalRotation = Quaternion.identity;
        private Vector3 easeStartPosition;
        private Quaternion easeStartRotation;
        private float easeStartTime;
        private bool isEasingIn;
        private bool wasKinematic;
        private readonly List<IGrabbableDragOverHandler> hoveredHandlers = new List<IGrabbableDragOverHandler>();

        /// <summary>
        /// True while the object is still moving into the pose it is held in, by a hand or a snap
        /// field.
        /// </summary>
        public bool IsEasingIn => isEasingIn;

        public override void OnGrab(SYLERIX_Controller c)
        {
            // Listeners (a snap field letting go of the object) run before the hand takes it.
            base.OnGrab(c);
            Attach(c.attachTransform, grabType == GRAB_TYPE.HOLD);
        }

        public override void OnRelease()
        {
            SYLERIX_Controller releasingController = interactor;
            Detach(true);
            if (throwOnDetach && connectedRigidbody != null && !connectedRigidbody.isKinematic && releasingController != null)
            {
                connectedRigidbody.velocity = releasingController.Velocity;
                connectedRigidbody.angularVelocity = releasingController.AngularVelocity;
            }

            foreach (IGrabbableDragOverHandler handler in hoveredHandlers.ToArray())
            {
                handler.OnGrabbableHoverRelease(releasingController, this);
            }
            hoveredHandlers.Clear();

            base.OnRelease();
        }

        public override void GrabbedUpdate()
        {
            FollowAttachTarget();
        }

        public override void GrabbedFixedUpdate()
        {
            FollowAttachTarget();
        }

        public override void GrabbedOnBeforeRender()
        {
            FollowAttachTarget();
        }

        /// <summary>
        /// Places the object on the transform at once and makes the next attach instantaneous;
        /// throwOnDetach is set for the next release.
        /// </summary>
        public void GrabSettingsInstantaneous(Transform target, bool throwOnDetach)
        {
            attachEaseInTime = 0f;
            this.throwOnDetach = throwOnDetach;
            transform.SetPositionAndRotation(target.position, target.rotation);
        }

        /// <summary>
        /// Holds the object on a transform: onto its pose, or keeping the current offset to it.
        /// </summary>
        internal void Attach(Transform target, bool toTargetPose)
        {
            if (attachTarget == null && connectedRigidbody != null)
            {
                wasKinematic = connectedRigidbody.isKinematic;
                connectedRigidbody.isKinematic = true;
                connectedRigidbody.velocity = Vector3.zero;
                connectedRigidbody.angularVelocity = Vector3.zero;
            }

            attachTarget = target;
            Quaternion inverseTargetRotation = Quaternion.Inverse(target.rotation);
            attachLocalPosition = toTargetPose ? Vector3.zero : inverseTargetRotation * (transform.position - target.position);
            attachLocalRotation = toTargetPose ? Quaternion.identity : inverseTargetRotation * transform.rotation;

            easeStartPosition = transform.position;
            easeStartRotation = transform.rotation;
            easeStartTime = Time.time;
            isEasingIn = attachEaseInTime > 0f;
            FollowAttachTarget();
        }

        /// <summary>
        /// Lets go of the transform held on; the rigidbody becomes kinematic again only if it was
        /// or if it stays kinematic after a grab.
        /// </summary>
        internal void Detach(bool restorePhysics)
        {
            if (attachTarget == null)
                return;

            attachTarget = null;
            isEasingIn = false;
            if (restorePhysics && connectedRigidbody != null)
            {
                connectedRigidbody.isKinematic = wasKinematic || StayKinematicAfterGrab;
            }
        }

        private void Update()
        {
            // A snap field holds the object without calling the grabbed updates.
            if (!IsGrabbed)
            {
                FollowAttachTarget();
            }
        }

        private void FollowAttachTarget()
        {
            if (attachTarget == null)
                return;

            Vector3 position = attachTarget.position + attachTarget.rotation * attachLocalPosition;
            Quaternion rotation = attachTarget.rotation * attachLocalRotation;
            if (isEasingIn)
            {
                float t = (Time.time - easeStartTime) / attachEaseInTime;
                if (t >= 1f)
                {
                    isEasingIn = false;
                }
                else
                {
                    position = Vector3.Lerp(easeStartPosition, position, t);
                    rotation = Quaternion.Slerp(easeStartRotation, rotation, t);
                }
            }
            transform.SetPositionAndRotation(position, rotation);
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!IsGrabbed)
                return;

            foreach (IGrabbableDragOverHandler handler in other.GetComponentsInParent<IGrabbableDragOverHandler>())
            {
                if (!hoveredHandlers.Contains(handler))
                {
                    hoveredHandlers.Add(handler);
                    handler.OnGrabbableHoverEnter(interactor, this);
                }
            }
        }

        private void OnTriggerExit(Collider other)
        {
            foreach (IGrabbableDragOverHandler handler in other.GetComponentsInParent<IGrabbableDragOverHandler>())
            {
                if (hoveredHandlers.Remove(handler))
                {
                    handler.OnGrabbableHoverExit(interactor, this);
                }
            }
        }
    }
}
