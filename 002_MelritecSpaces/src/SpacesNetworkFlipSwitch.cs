/*
 * Syncs a FlipSwitch's up or down state. A local flip updates isFlippedUp and, once authority is
 * held, sends an update. NetworkToLocal flips the switch to match isFlippedUp whenever the two
 * differ. Setup runs once, from Awake or from the first flipSwitch access. It registers the flip
 * listeners and records the starting position for ResetObject.
 */
using System;
using UnityEngine;
using Pritatec;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(FlipSwitch))]
    [RequireComponent(typeof(SpacesNetworkIdentity))]
    public class SpacesNetworkFlipSwitch : SpacesNetworkComponent, IResettable
    {
        
        private FlipSwitch _flipSwitch;
        
        private FlipSwitch flipSwitch {
            get
            {
                if (_flipSwitch == null)
                {
                    Setup();
                }
                return _flipSwitch;
            }
            set
            {
                _flipSwitch = value;
            }
        }
        
        public bool isFlippedUp;
        private bool isFlippedUpOriginal;
        private bool _isResetting;
        public bool IsResetting => _isResetting;

        public void Awake()
        {
            Setup();
        }

        private void Setup()
        {
            // This guard lets Setup run once, so listeners are not added twice when Awake and the
            // getter both call it.
            if (_flipSwitch != null)
                return;
            flipSwitch = GetComponent<FlipSwitch>();
            flipSwitch.onFlipUp.AddListener(FlipUp);
            flipSwitch.onFlipDown.AddListener(FlipDown);
            isFlippedUpOriginal = flipSwitch.IsUp;
        }

        async private void LocalToNetwork()
        {

            if (!identity.HasAuthority)
            {
                // WaitForAuthority requests authority and polls every 10 ms for up to 8 seconds.
                // It returns true at once when no request delegate is set.
                await identity.WaitForAuthority();
            }
            
            // Checks again here instead of using the awaited result. Without authority the update
            // is dropped and only a warning is logged.
            if (!identity.HasAuthority)
            {
                Debug.LogWarning("Failed to get Authority", this);
                return;
            }

            sendUpdateDelegate?.Invoke();
        }

        public void NetworkToLocal()
        {
            // Acts only on a mismatch. The flip raises the switch's own events, and these reach
            // FlipUp or FlipDown.
            if (isFlippedUp != flipSwitch.IsUp)
            {
                if (isFlippedUp)
                {
                    flipSwitch.FlipUp();
                }
                else
                {
                    flipSwitch.FlipDown();
                }
            }
        }

        private void FlipUp()
        {
            bool newState = true;
            // The check keeps a network-driven FlipUp from being sent back, because isFlippedUp is
            // already true in that case.
            if (newState != isFlippedUp)
            {
                isFlippedUp = newState;
                LocalToNetwork();
            }
        }

        private void FlipDown()
        {
            // As in FlipUp, the check stops a network-driven FlipDown from being sent back.
            if (isFlippedUp)
            {
                isFlippedUp = false;
                LocalToNetwork();
            }
        }

        public void OnAuthorityChanged()
        {
            if (flipSwitch == null)
            {
                Setup();
            }
        }

        public void SetCurrentStateAsOriginal()
        {
            isFlippedUpOriginal = isFlippedUp;
        }

        /// <summary>
        /// Writing isFlippedUp before flipping makes the listeners see no change; the reset state
        /// is sent once after the flip.
        /// </summary>
        public void ResetObject()
        {
            // IsResetting is true only for this synchronous part. The awaited send in
            // LocalToNetwork can finish after the flag is cleared.
            _isResetting = true;
            if (isFlippedUp != isFlippedUpOriginal)
            {
                isFlippedUp = isFlippedUpOriginal;
                if (isFlippedUp)
                {
                    flipSwitch.FlipUp();
                }
                else
                {
                    flipSwitch.FlipDown();
                }
                LocalToNetwork();
            }
            _isResetting = false;
        }
    }
}
