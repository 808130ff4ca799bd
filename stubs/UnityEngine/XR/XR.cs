// Stand-in for the Unity engine's XR input and settings (UnityEngine.XR, UnityEngine.XR.Management):
// no headset is here, so XR is never active; the host can connect simulated controllers and press
// their buttons, and the XR loader initializes and starts as a stand-in that drives no device.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.XR
{
    public enum XRNode { LeftEye, RightEye, CenterEye, Head, LeftHand, RightHand, GameController, TrackingReference, HardwareTracker }

    [Flags]
    public enum InputDeviceCharacteristics : uint
    {
        None = 0, HeadMounted = 1, Camera = 2, HeldInHand = 4, HandTracking = 8, EyeTracking = 16,
        TrackedDevice = 32, Controller = 64, TrackingReference = 128, Left = 256, Right = 512, Simulated6DOF = 1024
    }

    public struct InputFeatureUsage<T>
    {
        public string name { get; }
        public InputFeatureUsage(string usageName) { name = usageName; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> triggerButton = new InputFeatureUsage<bool>("TriggerButton");
        public static readonly InputFeatureUsage<float> trigger = new InputFeatureUsage<float>("Trigger");
        public static readonly InputFeatureUsage<bool> gripButton = new InputFeatureUsage<bool>("GripButton");
        public static readonly InputFeatureUsage<float> grip = new InputFeatureUsage<float>("Grip");
        public static readonly InputFeatureUsage<bool> primary2DAxisClick = new InputFeatureUsage<bool>("Primary2DAxisClick");
        public static readonly InputFeatureUsage<Vector2> primary2DAxis = new InputFeatureUsage<Vector2>("Primary2DAxis");
        public static readonly InputFeatureUsage<bool> primaryButton = new InputFeatureUsage<bool>("PrimaryButton");
        public static readonly InputFeatureUsage<bool> secondaryButton = new InputFeatureUsage<bool>("SecondaryButton");
        public static readonly InputFeatureUsage<bool> menuButton = new InputFeatureUsage<bool>("MenuButton");
    }

    /// <summary>A simulated device: its name, characteristics and the feature values the host set.</summary>
    public struct InputDevice
    {
        internal readonly SimulatedDevice device;
        internal InputDevice(SimulatedDevice device) { this.device = device; }

        public bool isValid => device != null && device.connected;
        public string name => device?.name;
        public InputDeviceCharacteristics characteristics => device?.characteristics ?? InputDeviceCharacteristics.None;

        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value) => Get(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<float> usage, out float value) => Get(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector2> usage, out Vector2 value) => Get(usage.name, out value);

        bool Get<T>(string usage, out T value)
        {
            value = default;
            if (!isValid) return false;
            // A usage the host never set still gives true with the default value; Unity returns
            // false when the device does not report that feature.
            if (device.values.TryGetValue(usage, out object v)) value = (T)v;
            return true;
        }

        /// <summary>
        /// The channel is ignored, every valid device accepts the impulse, and only the last
        /// amplitude and duration are kept; on a real device the result depends on its haptic
        /// support.
        /// </summary>
        public bool SendHapticImpulse(uint channel, float amplitude, float duration = 1f)
        {
            if (!isValid) return false;
            device.lastHaptic = (amplitude, duration);
            return true;
        }
    }

    internal sealed class SimulatedDevice
    {
        public string name;
        public XRNode node;
        public InputDeviceCharacteristics characteristics;
        public bool connected = true;
        public (float amplitude, float duration) lastHaptic;
        public readonly Dictionary<string, object> values = new Dictionary<string, object>();
    }

    public static class InputDevices
    {
        internal static readonly List<SimulatedDevice> devices = new List<SimulatedDevice>();

        public static event Action<InputDevice> deviceConnected;

        public static InputDevice GetDeviceAtXRNode(XRNode node) => new InputDevice(devices.LastOrDefault(d => d.node == node && d.connected));

        /// <summary>Connects a simulated device at a node (the host's "device" command).</summary>
        public static InputDevice Connect(XRNode node, string name)
        {
            InputDeviceCharacteristics side = node == XRNode.LeftHand ? InputDeviceCharacteristics.Left : node == XRNode.RightHand ? InputDeviceCharacteristics.Right : 0;
            InputDeviceCharacteristics kind = side != 0
                ? InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.TrackedDevice | InputDeviceCharacteristics.Controller | side
                : InputDeviceCharacteristics.HeadMounted | InputDeviceCharacteristics.TrackedDevice;
            foreach (SimulatedDevice old in devices.Where(d => d.node == node && d.connected).ToArray())
            {
                old.connected = false;
            }
            var device = new SimulatedDevice { name = name, node = node, characteristics = kind };
            devices.Add(device);
            var inputDevice = new InputDevice(device);
            deviceConnected?.Invoke(inputDevice);
            return inputDevice;
        }

        /// <summary>Sets a feature value of the device at a node, as the device would report it.</summary>
        public static void SetFeature(XRNode node, string usage, object value)
        {
            SimulatedDevice device = GetDeviceAtXRNode(node).device ?? throw new ArgumentException("no device at " + node);
            device.values[usage] = value;
        }

        internal static void Clear()
        {
            Management.XRManagerSettings.stopped = false;
            devices.Clear();
            deviceConnected = null;
        }
    }

    public static class XRSettings
    {
        /// <summary>A headset is connected (the host's "device Head NAME") and XR has not been stopped.</summary>
        public static bool isDeviceActive => InputDevices.GetDeviceAtXRNode(XRNode.Head).isValid && !Management.XRManagerSettings.stopped;
    }

    public static class XRDevice
    {
        public static float refreshRate => 0f;
    }
}

namespace UnityEngine.XR.Management
{
    public class XRLoader : ScriptableObject
    {
    }

    public class XRManagerSettings : ScriptableObject
    {
        internal static bool stopped;

        public XRLoader activeLoader { get; private set; }
        public bool isInitializationComplete => activeLoader != null;

        /// <summary>The loader starts at once; the routine ends in the frame it runs.</summary>
        public System.Collections.IEnumerator InitializeLoader()
        {
            InitializeLoaderSync();
            yield break;
        }

        public void InitializeLoaderSync()
        {
            if (activeLoader != null || !InputDevices.GetDeviceAtXRNode(XRNode.Head).isValid) return;
            activeLoader = CreateInstance<XRLoader>();
            activeLoader.name = "XR loader stand-in";
        }

        public void StartSubsystems() => stopped = activeLoader == null;
        public void StopSubsystems() => stopped = true;

        public void DeinitializeLoader()
        {
            stopped = true;
            activeLoader = null;
        }
    }

    public class XRGeneralSettings : ScriptableObject
    {
        internal static XRGeneralSettings instance;

        public static XRGeneralSettings Instance
        {
            get
            {
                // Created on first read, so Instance is never null in this stub; in XR Management
                // it is the project's settings asset and can be null when none is set up.
                if (instance == null)
                {
                    instance = CreateInstance<XRGeneralSettings>();
                    instance.Manager = CreateInstance<XRManagerSettings>();
                }
                return instance;
            }
        }

        public XRManagerSettings Manager { get; private set; }
    }
}
