/*
 * Networked trigger. Invoke asks for a broadcast through sendUpdateDelegate, and NetworkToLocal
 * raises onEvent when the broadcast arrives. Invoke itself raises onEvent only in the emulator,
 * where it calls NetworkToLocal directly.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(SpacesNetworkIdentity))]
    public class SpacesNetworkEvent : MonoBehaviour, ISpacesNetworkEvent, ISpacesNetworkUpdateSender
    {
        [TextArea]
        [SerializeField]
        private string description;

        [Tooltip("The UnityEvent that will be invoked on all clients when Invoke() is called.")]
        [Space(25)]
        public UnityEvent onEvent;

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

        /// <summary>
        /// When this is null, Invoke sends nothing and onEvent fires only in the emulator.
        /// </summary>
        public Action sendUpdateDelegate { get; set; }

        public void Invoke()
        {
            sendUpdateDelegate?.Invoke();

            if (SpacesRuntimeData.IsEmulator())
            {
                NetworkToLocal();
            }

            Debug.Log($"<color=cyan>{this.name}: Event invoke requested</color>", this);
        }

        public void NetworkToLocal()
        {
            onEvent?.Invoke();

            Debug.Log($"<color=cyan>{this.name}: Event triggered from network</color>", this);
        }

        /// <summary>
        /// This explicit implementation hands the Unity object name to ISpacesNetworkEvent.
        /// </summary>
        string ISpacesNetworkEvent.name
        {
            get { return name; }
        }
        
        
    }
}
