/*
 * Syncs a GameObject's active flag over the network. Enabling or disabling the object reports the
 * new state and its netId through onValueChanged, and incoming values are applied with SetActive.
 * A saved original state can be restored.
 */
using System;
using UnityEngine;

namespace Melritec.Spaces
{
    public class SpacesNetworkActiveState : SpacesNetworkPooledComponent, IResettable
    {
        public bool remoteValue;
        bool originalState;
        bool _isResetting;

        public Action<bool, uint> onValueChanged { get; set; }
        public bool IsResetting => _isResetting;

        void OnEnable()
        {
            LocalToNetwork();
        }

        void OnDisable()
        {
            LocalToNetwork();
        }

        public void LocalToNetwork()
        {
            // The comparison with remoteValue keeps a network-applied SetActive, which runs
            // OnEnable or OnDisable again, from being reported back.
            if (gameObject.activeSelf != remoteValue)
            {
                remoteValue = gameObject.activeSelf;
                onValueChanged?.Invoke(gameObject.activeSelf, this.netId);
            }
        }

        public void NetworkToLocal(bool value)
        {
            Debug.Log("Network to Local on " + gameObject.name + " " + value);
            remoteValue = value;
            gameObject.SetActive(remoteValue);
        }

        public void SetCurrentStateAsOriginal()
        {
            originalState = gameObject.activeSelf;
        }

        public void ResetObject()
        {
            // IsResetting reads true while SetActive runs, so any change reported from OnEnable or
            // OnDisable happens during the reset.
            _isResetting = true;
            gameObject.SetActive(originalState);
            _isResetting = false;
        }
    }
}
