/*
 * Syncs the total turn angle of a rotatable knob. The owner sends the angle on each frame it
 * differs from the last value set, and other clients ease toward the received target. Grabbing
 * requests ownership and keeps it until release, and losing ownership mid-grab forces a release.
 * An unheld knob gives ownership up once it stops changing. ResetObject restores the angle saved
 * in Awake or SetCurrentStateAsOriginal.
 */
using System;
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces {
    [RequireComponent(typeof(Rotatable))]
    public class SpacesNetworkRotatable : SpacesNetworkComponent, IResettable {

        [Tooltip("Lerp to target value within 1/LerpSpeed seconds. (Only used where it makes sense.)")]
        public float lerpSpeed = 30f;
        [Tooltip("If the remaining rotation is smaller than this lerping stops and the value is set to the target value.")]
        public float lerpThreshold = 0.001f;

        private Rotatable _rotatable;

        public Rotatable rotatable {
            get {
                if (_rotatable == null) {
                    Setup();
                }
                return _rotatable;
            }
            private set => _rotatable = value;
        }
        
        private float originalTotalTurnAngle;
        
        /// <summary>
        /// The angle other clients ease toward; the owner sets it to its own angle when sending.
        /// </summary>
        public float targetTotalTurnAngle;
        /// <summary>
        /// The last angle this component applied or sent. Any rotatable angle that differs from it
        /// counts as a local change.
        /// </summary>
        public float lastSetTotalTurnAngle;

        private bool _isResetting;
        public bool IsResetting => _isResetting;
        
        [Tooltip("Request authority when changed locally, i.e. for auto-syncing physics interactions.")]
        public bool AutoRequestAuthorityWhenChangedLocally;
        
        public void Awake()
        {
            Setup();
            SetCurrentStateAsOriginal();
        }

        private void Setup()
        {
            rotatable = GetComponent<Rotatable>();

            rotatable.OnGrabbed += OnBeforeGrab;
            rotatable.OnReleased += OnReleased;
            identity.OnAuthorityChanged += OnAuthorityChanged;
        }


        private void OnBeforeGrab(SYLERIX_Controller c, Interactable i)
        {
            if(!identity.HasAuthority) 
            {
                Debug.Log("Trying to get Authority for this NetworkGrabbale", i);
                identity.RequestAuthority();
            }
            // Keeps ownership for the whole grab, so the idle release in LateUpdate and SyncValue
            // does not drop it.
            identity.KeepAuthority = true;
        }

        private void OnReleased(SYLERIX_Controller c, Interactable i)
        {
            Debug.Log("SpacesNetworkGrabbable.OnReleased", this.gameObject);
            identity.KeepAuthority = false;
            identity.ReleaseAuthority(0f);
        }

        /// <summary>
        /// Without a grab, ownership is released once the knob stops moving. AutoRequest takes it
        /// when the knob moved locally, for example when physics pushed it.
        /// </summary>
        public void LateUpdate() {
            if (!identity.KeepAuthority && identity.HasAuthority && !ChangedLocally()) {
                identity.ReleaseAuthority(0f);
            }

            if (AutoRequestAuthorityWhenChangedLocally && !identity.HasAuthority && ChangedLocally()) {
                identity.RequestAuthority();
            }
            // Runs after the ownership checks, so a release just above sends this frame down the
            // remote path.
            SyncValue();
        }

        public void ResetObject()
        {
            _isResetting = true;
          
            rotatable.SetTotalturnangle(originalTotalTurnAngle);

            _isResetting = false;
        }

        public void SetCurrentStateAsOriginal() {
            originalTotalTurnAngle = rotatable.TotalTurnedAngle;
        }


        

        public void SyncValue()
        {
            if (identity.HasAuthority) {
                if (ChangedLocally()) {
                    targetTotalTurnAngle = lastSetTotalTurnAngle = rotatable.TotalTurnedAngle;
                    sendUpdateDelegate?.Invoke();
                }
                else if (!identity.KeepAuthority) {
                    identity.ReleaseAuthority(0f);
                }
            } else {
                // Remote clients ease toward the target. Once the step is within the threshold the
                // value snaps to the target exactly, unless a local change waits for the requested
                // authority to be sent.
                if (Math.Abs(lastSetTotalTurnAngle - targetTotalTurnAngle) > lerpThreshold) {
                    // Lerp with t = deltaTime * lerpSpeed. At 60 frames per second and speed 30, t
                    // is 0.5, so a 10 degree gap shrinks to 5 in one frame.
                    rotatable.SetTotalturnangle(Mathf.Lerp(rotatable.TotalTurnedAngle, targetTotalTurnAngle, Time.deltaTime * lerpSpeed));
                    // Recording the applied value keeps ChangedLocally false after this step.
                    lastSetTotalTurnAngle = rotatable.TotalTurnedAngle;
                }
                else if (rotatable.TotalTurnedAngle != targetTotalTurnAngle && !(AutoRequestAuthorityWhenChangedLocally && ChangedLocally())) {
                    rotatable.SetTotalturnangle(targetTotalTurnAngle);
                    lastSetTotalTurnAngle = targetTotalTurnAngle;
                }
            }
        }

        public bool ChangedLocally() {
            // Exact float comparison, so any difference, however small, counts as a local change.
            return !(rotatable.TotalTurnedAngle == lastSetTotalTurnAngle);
        }

        public void OnAuthorityChanged()
        {
            if(rotatable == null) {
                Setup();
            }

            // Another client took over during a grab, so the local hand lets go.
            if (!identity.HasAuthority && rotatable.IsGrabbed) {
                Debug.Log("NetworkGrabbable: Lost Ownership - Release from controller!");
                rotatable.ReleaseFromInteractor();
            }
        }
    }
}
