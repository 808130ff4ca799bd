/*
 * Syncs a pressable button's pressed state. Local presses and releases call LocalToNetwork, which
 * sends the state once this client owns the object. Received states arrive through NetworkToLocal,
 * which moves the button to its end or start position, sets the state and gives up ownership.
 * ResetObject restores the locked or released state saved in Setup or SetCurrentStateAsOriginal.
 */
using UnityEngine;

namespace Melritec.Spaces {
    [RequireComponent(typeof(Pritatec.Pressable))]
    public class SpacesNetworkPressable : SpacesNetworkComponent, IResettable {
        private Pritatec.Pressable _pressable;

        /// <summary>
        /// Setup runs on first access, so the button is usable even before Awake.
        /// </summary>
        public Pritatec.Pressable pressable {
            get {
                if (_pressable == null) {
                    Setup();
                }
                return _pressable;
            }
            private set => _pressable = value;
        }

        private bool originalLocked;
        private bool isApplyingNetworkState;

        public void Awake() {
            Setup();
        }

        private void Setup() {
            // Keeps the listeners from being added twice when both Awake and the property call
            // Setup.
            if (_pressable != null) {
                return;
            }

            pressable = GetComponent<Pritatec.Pressable>();

            pressable.OnButtonPressed.AddListener(LocalToNetwork);
            pressable.OnButtonReleased.AddListener(LocalToNetwork);

            originalLocked = pressable.ButtonIsLockedOnPressedState;
        }

        /// <summary>
        /// Called on both press and release. It waits up to 8 seconds for ownership before it sends
        /// the state; a state that came from the network is not sent back.
        /// </summary>
        public virtual async void LocalToNetwork() {
            if (isApplyingNetworkState) {
                return;
            }

            if (!identity.HasAuthority) {
                await identity.WaitForAuthority(8f);
            }

            if (!identity.HasAuthority) {
                Debug.LogWarning("Failed to get Authority", this);
                return;
            }

            sendUpdateDelegate?.Invoke();
        }

        public virtual void NetworkToLocal(bool newValue) {
            if (pressable.IsButtonPressed != newValue) {
                if (newValue) {
                    pressable.transform.localPosition = pressable.LocalEndPos;
                }
                else {
                    pressable.transform.localPosition = pressable.LocalStartPos;
                }

                // Setting IsButtonPressed can raise the press or release events, which call
                // LocalToNetwork. The flag makes that call return, so a received state is not sent
                // back.
                isApplyingNetworkState = true;
                pressable.IsButtonPressed = newValue;
                isApplyingNetworkState = false;
            }

            // Ownership is released even when the received state already matched.
            identity.ReleaseAuthority(0f);
        }

        public void SetCurrentStateAsOriginal() {
            originalLocked = pressable.ButtonIsLockedOnPressedState;
        }

        private bool _isResetting;
        public bool IsResetting => _isResetting;

        public void ResetObject() {
            _isResetting = true;

            if (!originalLocked) {
                pressable.ReleaseFromLockedState();
            }
            else {
                pressable.LockInPressedState();
            }

            _isResetting = false;
        }
    }
}
