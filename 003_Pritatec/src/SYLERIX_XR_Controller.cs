/*
 * Each Update shifts the current button states into the last* fields and looks up the device if it
 * is invalid. It then reads buttons, analog values and the 2D axis, and works out velocity and
 * angular velocity from the transform's change since the last frame. base.Update runs afterwards,
 * so it sees fresh values. Haptic pulses go to the device at once, or after a delay through a
 * coroutine.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.XR;

namespace Pritatec
{
    /// <summary>
    /// A hand controller read from the XR input device at its node. Button states are read once
    /// per frame, so Down and Up hold for exactly the frame of the change.
    /// </summary>
    public class SYLERIX_XR_Controller : SYLERIX_Controller
    {
        [Tooltip("The hand this controller reads.")]
        public XRNode controllerNode = XRNode.RightHand;

        private InputDevice device;
        private bool trigger, grip, touchpad, primary, secondary, menu;
        private bool lastTrigger, lastGrip, lastTouchpad, lastPrimary, lastSecondary, lastMenu;
        private float triggerValue, gripValue;
        private Vector2 axis;
        private Vector3 velocity, angularVelocity;
        private Vector3 lastPosition;
        private Quaternion lastRotation;

        public override Vector3 Velocity => velocity;
        public override Vector3 AngularVelocity => angularVelocity;
        public override Vector2 GetAxis => axis;
        public override bool isRight => controllerNode == XRNode.RightHand;
        /// <summary>
        /// Matched by device name, so it is false while no valid device is found.
        /// </summary>
        public override bool isRift => device.isValid && (device.name.Contains("Oculus") || device.name.Contains("Rift"));

        public override bool TriggerDown => trigger && !lastTrigger;
        public override bool TriggerUp => !trigger && lastTrigger;
        public override bool TriggerPressed => trigger;
        public override float TriggerValue => triggerValue;

        public override bool GripDown => grip && !lastGrip;
        public override bool GripUp => !grip && lastGrip;
        public override bool GripPressed => grip;
        public override float GripValue => gripValue;

        public override bool TouchpadDown => touchpad && !lastTouchpad;
        public override bool TouchpadUp => !touchpad && lastTouchpad;
        public override bool TouchpadPressed => touchpad;

        public override bool PrimaryButtonDown => primary && !lastPrimary;
        public override bool PrimaryButtonUp => !primary && lastPrimary;
        public override bool PrimaryButtonPressed => primary;

        public override bool SecondaryButtonDown => secondary && !lastSecondary;
        public override bool SecondaryButtonUp => !secondary && lastSecondary;
        public override bool SecondaryButtonPressed => secondary;

        public override bool MenuButtonDown => menu && !lastMenu;
        public override bool MenuButtonUp => !menu && lastMenu;
        public override bool MenuButtonPressed => menu;

        protected override void Start()
        {
            base.Start();
            // Seeded here so that the first Update measures motion from the start pose, not from
            // the origin.
            lastPosition = transform.position;
            lastRotation = transform.rotation;
        }

        public override void Update()
        {
            ReadDevice();
            base.Update();
        }

        private void ReadDevice()
        {
            lastTrigger = trigger;
            lastGrip = grip;
            lastTouchpad = touchpad;
            lastPrimary = primary;
            lastSecondary = secondary;
            lastMenu = menu;

            // A default InputDevice is invalid, so the first Update looks the device up. After a
            // disconnect, the next Update looks again.
            if (!device.isValid)
            {
                device = InputDevices.GetDeviceAtXRNode(controllerNode);
            }
            // A missing feature or an invalid device leaves the out value at its default, so such
            // a button reads as released and an analog value as 0.
            device.TryGetFeatureValue(CommonUsages.triggerButton, out trigger);
            device.TryGetFeatureValue(CommonUsages.gripButton, out grip);
            device.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out touchpad);
            device.TryGetFeatureValue(CommonUsages.primaryButton, out primary);
            device.TryGetFeatureValue(CommonUsages.secondaryButton, out secondary);
            device.TryGetFeatureValue(CommonUsages.menuButton, out menu);
            device.TryGetFeatureValue(CommonUsages.trigger, out triggerValue);
            device.TryGetFeatureValue(CommonUsages.grip, out gripValue);
            device.TryGetFeatureValue(CommonUsages.primary2DAxis, out axis);

            // The hand's motion over the last frame, for throwing.
            if (Time.deltaTime > 0f)
            {
                velocity = (transform.position - lastPosition) / Time.deltaTime;
                (Quaternion.Inverse(lastRotation) * transform.rotation).ToAngleAxis(out float angle, out Vector3 rotationAxis);
                // ToAngleAxis gives 0 to 360 degrees. Here 350 becomes -10, so a small turn one
                // way is not read as almost a full turn the other way.
                if (angle > 180f) angle -= 360f;
                // The axis is in the last rotation's frame, so multiplying by lastRotation turns
                // it into world space. For example, 9 degrees in 1/60 s is about 0.157 rad times
                // 60, or 9.4 rad/s.
                angularVelocity = lastRotation * rotationAxis * (angle * Mathf.Deg2Rad / Time.deltaTime);
            }
            lastPosition = transform.position;
            lastRotation = transform.rotation;
        }

        /// <summary>
        /// The pulse length is in microseconds, as in SteamVR; 3999 and more is full strength.
        /// </summary>
        public override void TriggerHapticPulse(ushort pulse, float delay = 0.0f)
        {
            // Without an active, enabled behaviour no coroutine can run, so the delay is dropped
            // and the pulse is sent at once.
            if (delay > 0f && isActiveAndEnabled)
            {
                StartCoroutine(DelayedHapticPulse(pulse, delay));
                return;
            }
            // Amplitude is pulse/3999 capped at 1, and duration is pulse microseconds converted to
            // seconds. A pulse of 2000 gives about 0.5 for 0.002 s, on channel 0.
            device.SendHapticImpulse(0, Mathf.Clamp01(pulse / 3999f), pulse / 1000000f);
        }

        private IEnumerator DelayedHapticPulse(ushort pulse, float delay)
        {
            yield return new WaitForSeconds(delay);
            // Called with the default delay of 0, so this second call goes straight to the device.
            TriggerHapticPulse(pulse);
        }
    }
}
