using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Melritec.Spaces
{
    /// <summary>
    /// A value shared by all clients. A local write goes to the network through the bound syncer
    /// and comes back through NetworkToLocal, which raises the events on every client; with no
    /// syncer bound (offline) the write is applied and raised at once.
    /// </summary>
    [RequireComponent(typeof(SpacesNetworkIdentity))]
    public abstract class SpacesNetworkVariableBase<T> : MonoBehaviour, ISpacesNetworkVariable
    {
        [SerializeField]
        [Tooltip("The value, and its start value.")]
        protected T value;

        /// <summary>
        /// The value the syncer sends: the start value (so the first bind sends it), then set by a
        /// local write before it is sent.
        /// </summary>
        [HideInInspector]
        public T newSyncValue;

        [Tooltip("Raise the change events with the current value when enabled.")]
        public bool invokeOnEnable;

        public UnityEvent<T> onValueChangedEvent;

        /// <summary>
        /// Raised with the new value on every change, from code listeners.
        /// </summary>
        public Action<T> onValueChanged;

        private SpacesNetworkIdentity _identity;
        public SpacesNetworkIdentity identity
        {
            get
            {
                if (_identity == null)
                {
                    _identity = GetComponent<SpacesNetworkIdentity>();
                }
                return _identity;
            }
        }

        public Action sendUpdateDelegate { get; set; }

        public T Value
        {
            get { return value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                    return;

                newSyncValue = value;
                if (sendUpdateDelegate == null)
                {
                    LocalToLocal(value);
                }
                else
                {
                    identity.RequestAuthority();
                    sendUpdateDelegate();
                }
            }
        }

        protected virtual void Awake()
        {
            newSyncValue = value;
        }

        public virtual void OnEnable()
        {
            if (!invokeOnEnable)
                return;

            onValueChanged?.Invoke(value);
            onValueChangedEvent?.Invoke(value);
        }

        /// <summary>
        /// Applies a value from the network, then gives up authority, as the change came from
        /// elsewhere or has come back.
        /// </summary>
        public virtual void NetworkToLocal(T newValue)
        {
            value = newValue;
            newSyncValue = newValue;
            onValueChangedEvent?.Invoke(newValue);
            onValueChanged?.Invoke(newValue);

            if (identity != null)
                identity.ReleaseAuthority();
        }

        protected virtual void LocalToLocal(T newValue)
        {
            value = newValue;
            newSyncValue = newValue;
            onValueChangedEvent?.Invoke(newValue);
            onValueChanged?.Invoke(newValue);
        }
    }
}
