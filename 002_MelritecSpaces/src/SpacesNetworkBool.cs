/*
 * Networked boolean built on SpacesNetworkVariableBase<bool>. Each change goes out to the plain
 * and inverted value events, then to a separate true or false event. Local and network changes
 * both set value and newSyncValue and raise these events in the same order. A network change also
 * asks the identity to release authority.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Melritec.Spaces
{
    [DisallowMultipleComponent]
    public class SpacesNetworkBool : SpacesNetworkVariableBase<bool>
    {
        public UnityEvent<bool> onValueChangedInvertedEvent;
        public UnityEvent onTrueEvent;
        public UnityEvent onFalseEvent;

        /// <summary>
        /// Runs only when invokeOnEnable is set and re-raises the current value. The inverted event
        /// is not raised here.
        /// </summary>
        public override void OnEnable()
        {
            if (invokeOnEnable == false)
                return;
            
            onValueChanged?.Invoke(Value);
            onValueChangedEvent?.Invoke(Value);

            if (Value)
            {
                onTrueEvent?.Invoke();
            }
            else
            {
                onFalseEvent?.Invoke();
            }
        }

        public void ToggleValue()
        {
            // Goes through the Value setter, so the toggle takes the same path as any other local
            // write.
            Value = !Value;
        }

        public override void NetworkToLocal(bool newValue)
        {
            value = newValue;
            newSyncValue = newValue;

            onValueChangedEvent?.Invoke(newValue);
            onValueChangedInvertedEvent?.Invoke(!newValue);
            onValueChanged?.Invoke(newValue);

            if (newValue)
            {
                onTrueEvent?.Invoke();
            }
            else
            {
                onFalseEvent?.Invoke();
            }

            // After a remote value is applied, this client gives up the authority it held.
            // ReleaseAuthority does nothing while KeepAuthority is set or the object is inactive.
            if (identity != null)
                identity.ReleaseAuthority();

            Debug.Log($"<color=white>{this.name}: Value changed by Network to {value.ToString()}</color>");
        }

        protected override void LocalToLocal(bool newValue)
        {
            value = newValue;
            newSyncValue = newValue;

            onValueChangedEvent?.Invoke(newValue);
            onValueChangedInvertedEvent?.Invoke(!newValue);
            onValueChanged?.Invoke(newValue);

            if (newValue)
            {
                onTrueEvent?.Invoke();
            }
            else
            {
                onFalseEvent?.Invoke();
            }

            Debug.Log($"<color=white>{this.name}: Value changed locally to {value.ToString()}</color>");
        }

    }
}
