/*
 * Slides an object along one axis that stays fixed in its parent's space, between its rest
 * position and maxDistance, by setting its local position directly rather than through physics.
 * While it is grabbed, GrabbedFixedUpdate turns the hand's movement along that axis into a new
 * distance. Every write to distance clamps it, repositions the object and may fire an end event.
 * After release, and on enable, SpringRoutine drives it fully open or shut if it was left near an
 * end. Setup captures the rest pose that every position is built from, so it must run before any
 * distance is applied.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{
    [RequireComponent(typeof(Rigidbody))]
    public class KinematicPullable : BaseGrabbable
    {
        [Tooltip("Drawing direction in local space")]
        public Vector3 pullDirectionLocal = Vector3.back;
        public float sensitivity = 1.0f;
        public float maxDistance = 1.0f;
        public float openSpringThreshold = 0.8f;
        public float closeSpringThreshold = 0.2f;
        public float springForce = 0.5f;
        
        private float _distance;
        /// <summary>
        /// Every write clamps to 0..maxDistance and moves the transform at once, so the grab and
        /// the spring both go through here.
        /// </summary>
        public float distance
        {
            get => _distance;
            set
            {
                _distance = Mathf.Clamp(value, 0f, maxDistance);
                RecalculatePosition();
            }
        }

        private Vector3 initialPosition;
        /// <summary>
        /// Hand position along the axis at grab time; later readings subtract it so only movement
        /// since the grab counts.
        /// </summary>
        private float grabDistance;
        private float distanceAtGrabStart;
        private Quaternion initialRotation;
        private Vector3 initialGrabOffset;
        
        /// <summary>
        /// The spring's speed grows with the time since this moment.
        /// </summary>
        private float releaseTime;

        [Tooltip("Event triggered when the min distance is reached.")]
        public UnityEvent OnMinDistanceReached;
        [Tooltip("Event triggered when the max distance is reached.")]
        public UnityEvent OnMaxDistanceReached;

        /// <summary>
        /// Each end event fires once on arrival and is re-armed only after the distance is strictly
        /// between the ends again.
        /// </summary>
        private bool isAtMinDistance;
        private bool isAtMaxDistance;
        private Coroutine springRoutine;

        private void Start()
        {
        }

        private void OnEnable()
        {
            springRoutine = StartCoroutine(SpringRoutine());
        }

        private void Awake()
        {
            Setup();
        }
        
        private void OnDisable()
        {
            StopAllCoroutines();
        }

        public void Setup()
        {
            // Both flags start set so that applying the stored distance raises no end event; a
            // value between the ends clears them.
            isAtMinDistance = true;
            isAtMaxDistance = true;
            initialPosition = transform.localPosition;
            initialRotation = transform.localRotation;
            distance = _distance;
        }

        public override void OnGrab(SYLERIX_Controller _controller)
        {
            base.OnGrab(_controller);
            //calculate initial offset for kinematic movement
            initialGrabOffset = transform.position - _controller.attachTransform.position;
            Vector3 directionWorld = transform.TransformDirection(pullDirectionLocal);
            var currPos = interactor.attachTransform.position + initialGrabOffset;
            var initPos = transform.parent.TransformPoint(initialPosition);
            var vecToCurrentPos = currPos - initPos;
            grabDistance = Vector3.Dot(vecToCurrentPos, directionWorld.normalized);
            distanceAtGrabStart = distance;
            // Stops the spring so it does not fight the hand.
            if (springRoutine != null) StopCoroutine(springRoutine);
        }

        public override void OnRelease()
        {
            base.OnRelease();    
            initialGrabOffset = Vector3.zero;
            releaseTime = Time.time;
            springRoutine = StartCoroutine(SpringRoutine());
        }
        
        public override void GrabbedFixedUpdate()
        {
            Vector3 directionWorld = transform.TransformDirection(pullDirectionLocal);
            var currPos = interactor.attachTransform.position + initialGrabOffset;
            var initPos = transform.parent.TransformPoint(initialPosition);
            var vecToCurrentPos = currPos - initPos;
            float getDistFromStart = Vector3.Dot(vecToCurrentPos, directionWorld.normalized) - grabDistance;
            // Example: grabbed at distance 0.3 with grabDistance 0.3, the hand moves until the
            // projection is 0.5, which is 0.2 of travel, so with sensitivity 1 the new distance is
            // 0.5 before clamping.
            float newDist = getDistFromStart * sensitivity + distanceAtGrabStart;
            distance = newDist;
        }
        
        private void RecalculatePosition()
        {
            // The axis is turned by the rest rotation, so it stays fixed in parent space, and the
            // rotation is reset as well.
            transform.localPosition = initialPosition + initialRotation * pullDirectionLocal.normalized * _distance;
            transform.localRotation = initialRotation;

            if (_distance <= 0f && !isAtMinDistance)
            {
                OnMinDistanceReached?.Invoke();
                isAtMinDistance = true;
                return;
            }

            if (_distance >= maxDistance && !isAtMaxDistance)
            {
                OnMaxDistanceReached?.Invoke();
                isAtMaxDistance = true;
                return;
            }

            if (_distance > 0f && _distance < maxDistance)
            {
                isAtMinDistance = false;
                isAtMaxDistance= false;
            }
        }
        
        private System.Collections.IEnumerator SpringRoutine()
        {
            // The direction is chosen once. With maxDistance 1 and thresholds 0.8 and 0.2, release
            // at 0.9 opens fully, release at 0.1 closes, and release at 0.5 ends the routine
            // without moving.
            var percentage = Mathf.Clamp01(distance / maxDistance);
            if (percentage > openSpringThreshold)
            {
                while (distance < maxDistance)
                {
                    // Speed rises linearly after release: with springForce 0.5, two seconds after
                    // release it moves 1 unit per second.
                    distance += springForce * (Time.time - releaseTime) * Time.deltaTime;
                    yield return null;
                }
            }
            else if (percentage <= closeSpringThreshold)
            {
                while (distance > 0f)
                {
                    distance -= springForce * (Time.time - releaseTime) * Time.deltaTime;
                    yield return null;
                }
            }
        }
        
        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.magenta;
            Gizmos.DrawLine(transform.position, transform.position + transform.TransformDirection(pullDirectionLocal.normalized * maxDistance));
        }
    }
}
