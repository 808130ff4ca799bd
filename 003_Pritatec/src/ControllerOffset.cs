/*
 * Moves a controller's hand anchor to a per-platform local pose when a matching XR controller is
 * found, whether at Start or when a device connects later. Each candidate device is filtered by
 * controller flag and side, and its name then picks the PICO, Oculus or Wave/Vive offset
 * transform, whose local position and rotation are copied onto handAnchor.
 */
using UnityEngine;
using UnityEngine.XR;

namespace Pritatec
{
    public class ControllerOffset : MonoBehaviour
    {
        public enum Hand { Left, Right }
        public Hand hand;
        public Transform handAnchor = null;

        public Transform picoHandOffset;
        public Transform oculusHandOffset = null;
        public Transform waveHandOffset = null;

        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable keeps the handler attached only while
        /// the component is enabled.
        /// </summary>
        void OnEnable()
        {
            InputDevices.deviceConnected += UpdateControllerOffset;
        }

        void OnDisable()
        {
            InputDevices.deviceConnected -= UpdateControllerOffset;
        }

        void Start()
        {
            // Checks the device already present at this hand's XR node, so a controller connected
            // before startup gets its offset without waiting for a connection event.
            UpdateControllerOffset(InputDevices.GetDeviceAtXRNode(hand == ControllerOffset.Hand.Left ? XRNode.LeftHand : XRNode.RightHand));
        }

        void UpdateControllerOffset(InputDevice device)
        {
            // Both connection events and the Start call pass through this filter, so a headset or
            // the opposite hand's controller never changes this anchor.
            if (!device.characteristics.HasFlag(InputDeviceCharacteristics.Controller) ||
                (hand == ControllerOffset.Hand.Left && !device.characteristics.HasFlag(InputDeviceCharacteristics.Left)) ||
                (hand == ControllerOffset.Hand.Right && !device.characteristics.HasFlag(InputDeviceCharacteristics.Right)))
            {
                Debug.Log("ControllerOffset: Device ignored, Wrong characterisctics");
                return; // Ignored device is not a controller or does not have correct conrtoller side
            }

            // The first matching branch wins: a name containing both "PICO" and "Oculus" gets the
            // PICO pose. The PICO and Oculus checks are case-sensitive and the Wave check is
            // lowercased. An unassigned offset makes the name fall through to the next branch.
            // handAnchor must be assigned whenever a branch matches.
            if (device.name.Contains("PICO") && picoHandOffset != null)
            {
                Debug.Log("ControllerOffset: Setting PICO offsets for device: " + device.name);
                handAnchor.localPosition = picoHandOffset.localPosition;
                handAnchor.localRotation = picoHandOffset.localRotation;
            }
            else if (device.name.Contains("Oculus") && oculusHandOffset != null)
            {
                Debug.Log("ControllerOffset: Setting Oculus offsets for device: " + device.name);
                handAnchor.localPosition = oculusHandOffset.localPosition;
                handAnchor.localRotation = oculusHandOffset.localRotation;
            }
            else if ((device.name.ToLower().Contains("wave") ||
                    device.name.ToLower().Contains("vive") ||
                    device.name.ToLower().Contains("wvr")) && waveHandOffset != null)
            {
                Debug.Log("ControllerOffset: Setting Wave/Focus offsets for device: " + device.name);
                handAnchor.localPosition = waveHandOffset.localPosition;
                handAnchor.localRotation = waveHandOffset.localRotation;
            }
            else
            {
                // No matching name or offset leaves handAnchor at its current pose and only logs
                // the device.
                Debug.Log($"ControllerOffset: XR device connected: name \'{device.name}\' with role \'{device.characteristics.ToString()}\'", this);
            }
        }
    }
}
