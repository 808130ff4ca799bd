/*
 * Links a snappable object to network ownership and restores it to its original snap field on
 * reset. The Snappable asks HasAuthority before acting, and a snap interaction sets KeepAuthority
 * on the identity. Two frames after start it saves its snap field and grab ease-in time.
 * ResetObject runs only for the owner; it releases the object from a different field, or from one
 * it is still easing into, resets the transform and starts DelayedResetSnap. DelayedResetSnap
 * snaps the object back over several frames and then clears IsResetting.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using Pritatec;

namespace Melritec.Spaces {
    [RequireComponent(typeof(Snappable), typeof(SpacesNetworkGrabbable))]
    public class SpacesNetworkSnappable : MonoBehaviour, IResettable {
        public SpacesNetworkIdentity identity { get; private set; }
        private SpacesNetworkTransform spacesNetworkTransform;

        private Snappable _snappable;

        public Snappable snappable {
            get {
                if (_snappable == null) {
                    Setup();
                }
                return _snappable;
            }
            private set => _snappable = value;
        }
        
        private SnapField originalSnapField;
        public SnapField OriginalSnapField => originalSnapField;

        private float originalEaseInTime;
        private bool _isResetting;
        public bool IsResetting => _isResetting;

        public void Awake() {
            Setup();
        }

        private void Setup() {
            if (_snappable != null) {
                return;
            }

            // Setup can run from the property before Awake; the guard above keeps the handlers
            // from being set twice.
            snappable = gameObject.GetComponent<Snappable>();

            if (snappable == null) {
                Debug.LogError("SpacesNetworkSnappable requires a Snappable component on the same GameObject.", this);
                return;
            }

            spacesNetworkTransform = GetComponent<SpacesNetworkTransform>();

            identity = GetComponent<SpacesNetworkIdentity>();

            snappable.HasNetworkAuthorityDelegate = HasAuthority;

            snappable.OnSnappedInteraction += OnSnappedInteraction;
        }

        public IEnumerator Start() {
            yield return null;
            yield return null;
            SetCurrentStateAsOriginal();
        }

        public void SetCurrentStateAsOriginal() {
            this.originalSnapField = snappable.CurrentSnapField;
            this.originalEaseInTime = snappable.Grabbable.attachEaseInTime;
        }

        public void ResetObject() {
          
            if (spacesNetworkTransform == null) {
                Debug.LogError("SpacesNetworkTransform is not set up. Cannot reset object.", this);
                return;
            }

            if (snappable == null) {
                Debug.LogError("Snappable is not set up. Cannot reset object.", this);
                return;
            }

            if (identity == null) {
                Debug.LogError("SpacesNetworkIdentity is not set up. Cannot reset object.", this);
                return;
            }

            if (!identity.HasAuthority) {
                Debug.LogError("Cannot reset object without authority.", this);
                return;
            }

            if (snappable.Grabbable == null) {
                Debug.LogError("Grabbable is not set up. Cannot reset object.", this);
                return;
            }

            // Nothing happens when the object is in no snap field, or sits settled in its original
            // one.
            if (snappable != null && snappable.CurrentSnapField != null && (snappable.CurrentSnapField != originalSnapField || snappable.Grabbable.IsEasingIn)) {
                // Stays set until DelayedResetSnap ends, and the resettable waits on it.
                _isResetting = true;

                snappable.CurrentSnapField.ExtReleaseObject();
                spacesNetworkTransform.ResetObject();
                StartCoroutine(DelayedResetSnap());
            }
        }

        private IEnumerator DelayedResetSnap() {
            
            spacesNetworkTransform.ResetObject();
            // Frames pass between steps, so the release and transform reset take effect before the
            // object is moved to the original field and snapped.
            yield return null;
            yield return null;
            yield return null;
            if (originalSnapField != null) {
                snappable.Grabbable.GrabSettingsInstantaneous(originalSnapField.transform, false);
            }
            yield return null;
            if (originalSnapField != null) {
                originalSnapField.ExtSnapObject(snappable);
            }
            // Restores the ease-in time saved at start.
            snappable.Grabbable.attachEaseInTime = originalEaseInTime;

            yield return null;
            if (originalSnapField != null) {
                originalSnapField.ExtSnapObject(snappable);
            }

            _isResetting = false;
        }


        private void OnSnappedInteraction(SnapField snapField, Snappable snappable) {
            // After a snap interaction the identity keeps ownership; this class never clears the
            // flag.
            identity.KeepAuthority = true;
        }

        public bool HasAuthority() {
            return identity.HasAuthority;
        }
    }
}
