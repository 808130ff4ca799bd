using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{
    /// <summary>
    /// A socket: a Snappable released inside its trigger is taken and held on the attach point,
    /// one at a time. A locked field keeps its object (it can't be grabbed) and takes no other.
    /// </summary>
    public class SnapField : MonoBehaviour
    {
        [Tooltip("The object held by the field. One set in the inspector is snapped at start.")]
        public Snappable snappedObject;

        [Tooltip("Where snapped objects are held. If null this transform is used.")]
        public Transform attachPoint;

        [SerializeField]
        [Tooltip("A locked field keeps its object and takes no other.")]
        private bool isLocked;

        public UnityEvent OnItemPlaced;
        public UnityEvent OnItemRemoved;

        /// <summary>
        /// Asked before an object is taken by a user's action; null means any Snappable is valid.
        /// </summary>
        public Func<Snappable, bool> IsValidItemNetworkDelegate;

        private readonly List<Snappable> snappablesInside = new List<Snappable>();

        public bool IsLocked
        {
            get { return isLocked; }
            set
            {
                isLocked = value;
                if (snappedObject != null)
                {
                    snappedObject.Grabbable.IsInteractable = !isLocked;
                }
            }
        }

        public bool IsItemInPlace => snappedObject != null;

        private void Start()
        {
            if (attachPoint == null)
            {
                attachPoint = transform;
            }

            // The object set in the scene is placed without events, as every client starts with it.
            if (snappedObject != null)
            {
                Snappable startObject = snappedObject;
                snappedObject = null;
                Place(startObject);
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            Snappable snappable = other.GetComponentInParent<Snappable>();
            if (snappable != null && !snappablesInside.Contains(snappable))
            {
                snappablesInside.Add(snappable);
                snappable.Grabbable.OnReleased += OnSnappableReleased;
            }
        }

        private void OnTriggerExit(Collider other)
        {
            Snappable snappable = other.GetComponentInParent<Snappable>();
            if (snappable != null && snappablesInside.Remove(snappable))
            {
                snappable.Grabbable.OnReleased -= OnSnappableReleased;
            }
        }

        private void OnSnappableReleased(SYLERIX_Controller controller, Interactable interactable)
        {
            Snappable snappable = interactable.GetComponent<Snappable>();
            if (snappedObject != null || isLocked || snappable.CurrentSnapField != null || !IsValidItem(snappable))
                return;

            Place(snappable);
            snappable.RaiseSnappedInteraction(this);
            OnItemPlaced?.Invoke();
        }

        private bool IsValidItem(Snappable snappable)
        {
            return snappable.HasAuthority && (IsValidItemNetworkDelegate == null || IsValidItemNetworkDelegate(snappable));
        }

        /// <summary>
        /// Snaps the object into this field from code, replacing the one held.
        /// </summary>
        public void ExtSnapObject(Snappable snappable)
        {
            if (snappable == null || snappedObject == snappable)
                return;

            ExtReleaseObject();
            Place(snappable);
            OnItemPlaced?.Invoke();
        }

        /// <summary>
        /// Lets go of the object held, if any.
        /// </summary>
        public void ExtReleaseObject()
        {
            if (snappedObject == null)
                return;

            Remove();
            OnItemRemoved?.Invoke();
        }

        /// <summary>
        /// Shows what another client snapped: the object is placed without placed or removed
        /// events.
        /// </summary>
        public void SnapObjectRemote(Snappable snappable)
        {
            if (snappable == null || snappedObject == snappable)
                return;

            if (snappedObject != null)
            {
                Remove();
            }
            Place(snappable);
        }

        private void Place(Snappable snappable)
        {
            if (snappable.CurrentSnapField != null)
            {
                snappable.CurrentSnapField.ExtReleaseObject();
            }

            // The field owns the object before a hand lets go of it, so the release does not
            // snap it a second time.
            snappedObject = snappable;
            snappable.CurrentSnapField = this;
            if (snappable.Grabbable.IsGrabbed)
            {
                snappable.Grabbable.ReleaseFromInteractor();
            }
            snappable.Grabbable.Attach(attachPoint != null ? attachPoint : transform, true);
            snappable.Grabbable.IsInteractable = !isLocked;
        }

        private void Remove()
        {
            Snappable snappable = snappedObject;
            snappedObject = null;
            snappable.CurrentSnapField = null;
            snappable.Grabbable.IsInteractable = true;
            snappable.Grabbable.Detach(true);
        }
    }
}
