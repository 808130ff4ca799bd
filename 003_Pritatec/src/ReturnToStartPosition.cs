/*
 * Puts the object back at a stored pose two seconds after it touches a teleport- or reset-tagged
 * collider, unless it is grabbed in the meantime. OnCollisionStay arms a timer and Update checks
 * it each frame. Update also cancels the timer while a BaseGrabbable reports a grab. ReturnToStart
 * moves the object and stops its rigidbody, and it may also be called directly.
 */
using UnityEngine;

using Pritatec;

namespace Pritatec
{
    /// <summary>
    /// Returns the object to its start position after it stays on a collider tagged "Teleport" or "Reset". Needs a non-kinematic RigidBody.
    /// </summary>
    public class ReturnToStartPosition : MonoBehaviour
    {
        /// <summary>
        /// When assigned, the current pose of this transform is the return target instead of the
        /// pose recorded in Awake.
        /// </summary>
        [SerializeField] private Transform customPosition = null;
        private Vector3 startPos = Vector3.zero;
        private Quaternion startRot = Quaternion.identity;
        private Rigidbody ownRB;
        private const float returnTime = 2.0f;
        private bool isReturning = false;
        private float isReturningStarttime = 0.0f;
        private BaseGrabbable baseGrabbable;

        private void Awake()
        {
            startPos = transform.position;
            startRot = transform.rotation;
            ownRB = GetComponent<Rigidbody>();
        }

        private void Start()
        {
            baseGrabbable = GetComponent<BaseGrabbable>();
        }

        private void Update()
        {
            if (baseGrabbable != null && baseGrabbable.IsGrabbed)
            {
                isReturning = false;
            }
            if (isReturning && Time.time >= isReturningStarttime + returnTime)
            {
                ReturnToStart();
            }

        }

        private void OnCollisionStay(Collision collision)
        {
            // Once armed, further contacts are ignored so the delay counts from the first contact.
            // Moving off the collider does not disarm the timer; only a grab does.
            if (isReturning)
            {
                return;
            }
            if (collision.collider.tag == TagData.teleport || collision.collider.tag == TagData.reset)
            {
                isReturning = true;
                isReturningStarttime = Time.time;
            }
        }

        public void ReturnToStart()
        {
            if (customPosition != null)
            {
                transform.position = customPosition.position;
                transform.rotation = customPosition.rotation;
            }
            else
            {
                transform.position = startPos;
                transform.rotation = startRot;
            }
            // Zeroing both velocities keeps the body from carrying its previous motion into the
            // restored pose.
            ownRB.velocity = Vector3.zero;
            ownRB.angularVelocity = Vector3.zero;
            isReturning = false;
        }
    }
}
