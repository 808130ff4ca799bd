using System;
using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// A Grabbable that snap fields can hold. Grabbing it out of a field removes it from there.
    /// </summary>
    [RequireComponent(typeof(Grabbable))]
    public class Snappable : MonoBehaviour
    {
        private Grabbable grabbable;

        /// <summary>
        /// The field holding this object, or null.
        /// </summary>
        public SnapField CurrentSnapField { get; internal set; }

        /// <summary>
        /// Asked before a field takes this object; null means this client may always snap it.
        /// </summary>
        public Func<bool> HasNetworkAuthorityDelegate;

        /// <summary>
        /// Raised when a user's action snapped this object into a field.
        /// </summary>
        public event Action<SnapField, Snappable> OnSnappedInteraction;

        public Grabbable Grabbable
        {
            get
            {
                if (grabbable == null)
                {
                    grabbable = GetComponent<Grabbable>();
                }
                return grabbable;
            }
        }

        internal bool HasAuthority => HasNetworkAuthorityDelegate == null || HasNetworkAuthorityDelegate();

        private void OnEnable()
        {
            Grabbable.OnGrabbed += OnGrabbed;
        }

        private void OnDisable()
        {
            Grabbable.OnGrabbed -= OnGrabbed;
        }

        private void OnGrabbed(SYLERIX_Controller controller, Interactable interactable)
        {
            if (CurrentSnapField != null)
            {
                CurrentSnapField.ExtReleaseObject();
            }
        }

        internal void RaiseSnappedInteraction(SnapField snapField)
        {
            OnSnappedInteraction?.Invoke(snapField, this);
        }
    }
}
