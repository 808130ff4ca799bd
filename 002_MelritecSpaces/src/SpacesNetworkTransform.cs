/*
 * Each LateUpdate, the client holding the identity's authority sends the pose when the transform
 * has moved beyond lerpThreshold from the last sent pose, or when the grab state has changed. It
 * gives up authority once the object is still and not kept. Other clients make the body kinematic
 * and ease toward the target fields. The pose found in Awake becomes both the first target and the
 * reset pose.
 */
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Shares an object's pose: the client with authority sends its pose when it changes, the
    /// others move towards the received target pose. A reset puts it back where it started.
    /// </summary>
    public class SpacesNetworkTransform : SpacesNetworkComponent, IResettable
    {
        [Tooltip("Lerp to the target pose within 1/LerpSpeed seconds.")]
        public float lerpSpeed = 30f;
        [Tooltip("Below this distance (and angle) lerping stops and the target pose is set.")]
        public float lerpThreshold = 0.001f;

        public Vector3 targetPosition;
        public Quaternion targetRotation = Quaternion.identity;
        public Vector3 targetScale = Vector3.one;
        public bool targetIsGrabbed;

        private Vector3 lastSentPosition;
        private Quaternion lastSentRotation;
        private Vector3 lastSentScale;
        private bool isInitialized;

        private Vector3 originalPosition;
        private Quaternion originalRotation;
        private Vector3 originalScale;
        private bool _isResetting;
        public bool IsResetting => _isResetting;

        private BaseGrabbable grabbable;
        private Rigidbody body;
        /// <summary>
        /// The body's isKinematic as found in Awake, taken as its state while owned. Following
        /// always turns kinematic on; owning turns it off again only when this is false.
        /// </summary>
        private bool isKinematicWhenOwned;

        private void Awake()
        {
            grabbable = GetComponent<BaseGrabbable>();
            body = GetComponent<Rigidbody>();
            if (body != null)
            {
                isKinematicWhenOwned = body.isKinematic;
            }
            SetCurrentStateAsOriginal();
            InitializeIfNecessary();
        }

        /// <summary>
        /// Takes the current pose as target and as last sent pose, once.
        /// </summary>
        public void InitializeIfNecessary()
        {
            // Only the first call counts. Later calls keep any target already received instead of
            // overwriting it with the current pose.
            if (isInitialized)
                return;

            isInitialized = true;
            targetPosition = lastSentPosition = transform.position;
            targetRotation = lastSentRotation = transform.rotation;
            targetScale = lastSentScale = transform.localScale;
        }

        private void LateUpdate()
        {
            // Checked every frame, so a client that gains authority sends from the next
            // LateUpdate, and one that loses it starts following.
            if (identity.HasAuthority)
            {
                SendIfChanged();
            }
            else
            {
                FollowTarget();
            }
        }

        private void SendIfChanged()
        {
            if (body != null && body.isKinematic && !isKinematicWhenOwned && (grabbable == null || !grabbable.IsGrabbed))
            {
                // Taken over from another client: the body simulates here again.
                body.isKinematic = false;
            }

            bool isGrabbed = grabbable != null && grabbable.IsGrabbed;
            // The grab flag is compared on its own, so a pick-up or release without movement is
            // still sent.
            if (ChangedLocally() || isGrabbed != targetIsGrabbed)
            {
                targetPosition = lastSentPosition = transform.position;
                targetRotation = lastSentRotation = transform.rotation;
                targetScale = lastSentScale = transform.localScale;
                targetIsGrabbed = isGrabbed;
                sendUpdateDelegate?.Invoke();
            }
            else if (!identity.KeepAuthority && !IsMoving())
            {
                identity.ReleaseAuthority(0f);
            }
        }

        private void FollowTarget()
        {
            // Another client simulates the object; here it only follows.
            if (body != null && !body.isKinematic)
            {
                body.isKinematic = true;
            }

            // At 60 fps and lerpSpeed 30, t is 0.5, so each frame halves the gap. Lerp and Slerp
            // clamp t to 1, so at 30 fps or slower the pose jumps straight to the target.
            float t = Time.deltaTime * lerpSpeed;
            // The one threshold serves both as metres and as degrees. Once inside both, the pose
            // snaps to the target, so the lerp does not creep on forever.
            if (Vector3.Distance(transform.position, targetPosition) > lerpThreshold || Quaternion.Angle(transform.rotation, targetRotation) > lerpThreshold)
            {
                transform.position = Vector3.Lerp(transform.position, targetPosition, t);
                transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, t);
            }
            else
            {
                transform.SetPositionAndRotation(targetPosition, targetRotation);
            }
            transform.localScale = Vector3.Lerp(transform.localScale, targetScale, t);
            // Kept equal to the shown pose, so that on gaining authority ChangedLocally compares
            // against where the object is, not against an old sent pose.
            lastSentPosition = transform.position;
            lastSentRotation = transform.rotation;
            lastSentScale = transform.localScale;
        }

        /// <summary>
        /// A simulated body in motion is still this client's to send.
        /// </summary>
        private bool IsMoving()
        {
            return body != null && !body.isKinematic && (body.velocity.sqrMagnitude > 0f || body.angularVelocity.sqrMagnitude > 0f);
        }

        private bool ChangedLocally()
        {
            return Vector3.Distance(transform.position, lastSentPosition) > lerpThreshold
                || Quaternion.Angle(transform.rotation, lastSentRotation) > lerpThreshold
                || Vector3.Distance(transform.localScale, lastSentScale) > lerpThreshold;
        }

        public void SetCurrentStateAsOriginal()
        {
            originalPosition = transform.position;
            originalRotation = transform.rotation;
            originalScale = transform.localScale;
        }

        /// <summary>
        /// Puts the object back to its original pose at rest and sends it.
        /// </summary>
        public void ResetObject()
        {
            // True only during this call, so code reached from sendUpdateDelegate can use
            // IsResetting to tell a reset from a normal send.
            _isResetting = true;

            transform.SetPositionAndRotation(originalPosition, originalRotation);
            transform.localScale = originalScale;
            if (body != null && !body.isKinematic)
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            // Target and last sent pose are both set to the original, so on the next frame neither
            // following nor ChangedLocally moves or resends it.
            targetPosition = lastSentPosition = originalPosition;
            targetRotation = lastSentRotation = originalRotation;
            targetScale = lastSentScale = originalScale;
            sendUpdateDelegate?.Invoke();

            _isResetting = false;
        }
    }
}
