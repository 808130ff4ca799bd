/*
 * Syncs which networked object a snap field holds and whether the field is locked. Local
 * placements, removals and lock changes update snappedObjectID or isLocked and call
 * LocalToNetwork, which waits up to eight seconds for ownership, sends, and releases. Received
 * state arrives through NetworkToLocal, which applies the lock and snaps or releases the object by
 * id. The field accepts an item only when this client owns that item's network snappable.
 * ResetObject restores the state saved a few frames after start.
 */
using System.Collections;
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces {
    [RequireComponent(typeof(SnapField), typeof(SpacesNetworkIdentity))]
    public class SpacesNetworkSnapfield : SpacesNetworkComponent, IResettable {
        private SpacesNetworkSnappable networkSnappable;

        private SnapField _snapField;
        private SnapField snapField {
            get {
                if (_snapField == null) {
                    Setup();
                }
                return _snapField;
            }
            set => _snapField = value;
        }

        public uint snappedObjectID;

        public bool isLocked;

        private SpacesNetworkSnappable originalSnappable;
        private bool originalIsLocked;
        private bool _isResetting;
        public bool IsResetting => _isResetting;

        public void Awake() {
            Setup();
        }

        /// <summary>
        /// Saves the original state three frames after start, so items placed during those frames
        /// count as the original contents.
        /// </summary>
        public IEnumerator Start() {
            yield return null;
            yield return null;
            yield return null;
            SetCurrentStateAsOriginal();
            isLocked = snapField.IsLocked;
        }

        private void Setup() {
            if (_snapField != null) {
                return;
            }

            snapField = GetComponent<SnapField>();

            snapField.OnItemPlaced.AddListener(ItemPlaced);
            snapField.OnItemRemoved.AddListener(ItemRemoved);

            // The field consults HasAuthority to decide whether an item may be placed.
            snapField.IsValidItemNetworkDelegate = HasAuthority;
        }

        private void Update() {
            // Lock changes are found by comparing with the last known value each frame.
            // NetworkToLocal sets the field to isLocked, so a received lock is not sent back.
            if (!_isResetting) {
                if(snapField.IsLocked != isLocked) {
                    isLocked = snapField.IsLocked;
                    LocalToNetwork();
                }
            }
        }

        private void OnDestroy() {
            snapField.OnItemPlaced.RemoveListener(ItemPlaced);
            snapField.OnItemRemoved.RemoveListener(ItemRemoved);
            snapField.IsValidItemNetworkDelegate = null;
        }

        /// <summary>
        /// Only an item with a SpacesNetworkSnappable whose identity this client owns passes. A
        /// null item or a snappable without that component fails.
        /// </summary>
        public bool HasAuthority(Snappable snappable) {
            if (snappable == null) {
                return false;
            }
            if (snappable.TryGetComponent<SpacesNetworkSnappable>(out var spacesNetworkSnappable)
            ) {
                return spacesNetworkSnappable.HasAuthority();
            }
            return false;
        }

        private async void LocalToNetwork() {
            if (!identity.HasAuthority) {
                await identity.WaitForAuthority(8f);
            }

            if (!identity.HasAuthority) {
                Debug.LogWarning("Failed to get Authority", this);
                return;
            }

            sendUpdateDelegate?.Invoke();
            // Ownership is dropped right after sending.
            identity.ReleaseAuthority(0f);
        }

        public void NetworkToLocal() {
            if (snapField.IsLocked != isLocked) {
                snapField.IsLocked = isLocked;
            }

            // Id 0 means empty, so a field that still holds an item lets it go.
            if (snappedObjectID == 0 && snapField.IsItemInPlace) {
                snapField.ExtReleaseObject();
                return;
            }

            // An unknown id is ignored with a warning and the field is left as it is.
            if (!SpacesNetworkIdentity.Exists(snappedObjectID)) {
                Debug.LogWarning("Could not find NetworkSnappable with ID: " + snappedObjectID);
                return;
            }

            if (!SpacesNetworkIdentity.GetByID(snappedObjectID).TryGetComponent<Snappable>(out var newSnappedObject)) {
                Debug.LogError("Snapped object does not have a Snappable component.");
                return;
            }

            snapField.SnapObjectRemote(newSnappedObject);
        }

        private void ItemPlaced() {
            networkSnappable = snapField.snappedObject.GetComponent<SpacesNetworkSnappable>();
            if (networkSnappable == null) {
                Debug.LogError("Snapped object does not have a SpacesNetworkSnappable component.");
                return;
            }

            // Only the client that owns the placed item sends the change; other clients just
            // record the snappable.
            if (!networkSnappable.identity.HasAuthority) {
                return;
            }

            // A placement matching the stored id is not sent again, as when NetworkToLocal snapped
            // that object.
            if (networkSnappable.identity.netId != snappedObjectID) {
                snappedObjectID = networkSnappable.identity.netId;

                LocalToNetwork();
            }
        }

        private void ItemRemoved() {
            networkSnappable = null;
            // A release that came from the network already carries id 0 and is not sent back.
            if (snappedObjectID != 0) {
                snappedObjectID = 0;
                LocalToNetwork();
            }
        }

        public void OnAuthorityChanged()
        {
            if(snapField == null) {
                Setup();
            }
        }

        public void SetCurrentStateAsOriginal() {
            this.originalSnappable = networkSnappable;
            this.originalIsLocked = snapField.IsLocked;
        }

        public void ResetObject() {

            _isResetting = true;

            // If the field was empty originally, whatever it holds is released. Otherwise the
            // original object is snapped back when a different object, or none, is held.
            if (originalSnappable == null && networkSnappable != null) {
                snapField.ExtReleaseObject();
            } else if (originalSnappable != null && networkSnappable != originalSnappable) {
                snapField.SnapObjectRemote(originalSnappable.snappable);
            }

            snapField.IsLocked = originalIsLocked;

            _isResetting = false;
        }
    }
}
