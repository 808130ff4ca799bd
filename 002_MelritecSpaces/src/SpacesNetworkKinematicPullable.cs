/*
 * Syncs a KinematicPullable's distance every LateUpdate. With authority it sends the distance
 * whenever it differs from lastSetDistance. Without authority it eases the local distance toward
 * targetDistance, clamped to 0..maxDistance. Grabbing requests authority, and losing authority
 * while grabbed releases the object.
 */
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(KinematicPullable))]
    public class SpacesNetworkKinematicPullable : SpacesNetworkComponent, IResettable
    {
        #region auto-generated code

        private KinematicPullable _kinematicPullable;
        public KinematicPullable kinematicPullable
        {
            get
            {
                if (_kinematicPullable == null)
                {
                    Setup();
                }

                return _kinematicPullable;
            }
            private set
            {
                _kinematicPullable = value;
            }
        }

        [Tooltip("Lerp to target value within 1/LerpSpeed seconds. (Only used where it makes sense.)")]
        public float lerpSpeed = 30f;
        [Tooltip("If the remaining distance is smaller than this lerping stops and the value is set to the target value.")]
        public float lerpThreshold = 0.001f;

        #endregion

        private float originalDistance;

        public float targetDistance;
        private float lastSetDistance;

        private bool _isResetting;
        public bool IsResetting => _isResetting;

        public void Awake()
        {
            Setup();
            // Runs after Setup, so the starting distance becomes the reset original.
            SetCurrentStateAsOriginal();
        }

        private void Setup()
        {
            // Cache kinematic component and register desired callbacks
            kinematicPullable = GetComponent<KinematicPullable>();
            kinematicPullable.OnGrabbed += OnBeforeGrab;
            identity.OnAuthorityChanged += OnAuthorityChanged;
        }

        public void LateUpdate()
        {
            SyncValue();
        }
        
        public void ResetObject()
        {
            _isResetting = true;
            // Writing the distance is enough, because LateUpdate detects the change and sends it
            // when this client holds authority.
            kinematicPullable.distance = originalDistance;
            _isResetting = false;
        }
        
        public void SetCurrentStateAsOriginal()
        {
            originalDistance = kinematicPullable.distance;
        }

        /// <summary>
        /// Updates the network distance value if there is a difference, sets the local distance based on the network distance if needed.
        /// </summary>
        public void SyncValue()
        {
            if (identity.HasAuthority)
            {
                if (ChangedLocally())
                {
                    // Both fields take the local distance, so ChangedLocally reads false until the
                    // next local change.
                    targetDistance = lastSetDistance = kinematicPullable.distance;
                    sendUpdateDelegate?.Invoke();
                }
            }
            else
            {
                // Returns early once the last applied value equals the target. The comparison is
                // exact float equality.
                if (lastSetDistance == targetDistance)
                    return;

                // If kinematicPullables maxValue is changed externally (e.g. by other code), value changes may become out of sync. This may cause visual flickering.
                float minValue = 0f;
                float maxValue = kinematicPullable.maxDistance;
                // A target at or beyond either end snaps straight to 0 or maxDistance, with no
                // easing.
                if (targetDistance <= minValue)
                {
                    kinematicPullable.distance = minValue;
                }
                else if (targetDistance >= maxValue)
                {
                    kinematicPullable.distance = maxValue;
                }
                else if (Mathf.Abs(targetDistance - kinematicPullable.distance) > lerpThreshold)
                {
                    // Each frame moves deltaTime*lerpSpeed of the gap. At 60 fps with lerpSpeed 30
                    // that is 0.5, so a gap of 0.2 halves each frame and falls within 0.001 after
                    // about 8 frames, when the next branch snaps to the target. At 30 fps or lower
                    // the factor reaches 1 and the clamping Lerp jumps straight there.
                    kinematicPullable.distance = Mathf.Lerp(kinematicPullable.distance, targetDistance, Time.deltaTime * lerpSpeed);
                }
                else if (kinematicPullable.distance != targetDistance)
                {
                    kinematicPullable.distance = targetDistance;
                }

                // Records the applied value, so easing stops at the target and a later gain of
                // authority does not send this value as a local change.
                lastSetDistance = kinematicPullable.distance;
            }
        }

        public bool ChangedLocally()
        {
            // Exact comparison, so any change in distance, however small, counts.
            return !(kinematicPullable.distance == lastSetDistance);
        }

        private void OnBeforeGrab(SYLERIX_Controller c, Interactable i)
        {
            if (!identity.HasAuthority)
            {
                // Only requests authority. SyncValue sends the distance in a later LateUpdate once
                // HasAuthority is true.
                identity.RequestAuthority();
            }
        }

        public void OnAuthorityChanged()
        {
            if (kinematicPullable == null)
            {
                Setup();
            }

            if (!identity.HasAuthority && kinematicPullable.IsGrabbed)
            {
                Debug.Log("NetworkKinematicPullable: Lost Ownership - Release from controller!");
                kinematicPullable.ReleaseFromInteractor();
            }
        }
    }
}
