// Stand-in for the Unity engine's input (UnityEngine): keys, mouse buttons, the mouse position and
// the axes, as the host or a test sets them for the coming frames.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> pressQueue = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> releaseQueue = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        static readonly Dictionary<string, float> axisQueue = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; internal set; }
        public static bool simulateMouseWithTouches { get; set; } = true;

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        /// <summary>Horizontal and Vertical follow the arrow and WASD keys, as Unity's default input axes do.</summary>
        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal":
                    return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f);
                case "Vertical":
                    return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f);
                default:
                    return axes.TryGetValue(axisName, out float value) ? value : 0f;
            }
        }

        /// <summary>Presses a key from the next frame on (the host's hold; key is a hold released a frame later).</summary>
        public static void Press(KeyCode key) => pressQueue.Add(key);
        public static void Release(KeyCode key) => releaseQueue.Add(key);
        /// <summary>Sets an axis such as "Mouse X" or "Mouse ScrollWheel" for the next frame only (the host's mouse moves).</summary>
        public static void MoveAxis(string axisName, float value) => axisQueue[axisName] = value;

        /// <summary>Moves queued presses and releases into the frame that starts now.</summary>
        internal static void NewFrame()
        {
            down.Clear();
            up.Clear();
            axes.Clear();
            foreach (var axis in axisQueue) axes[axis.Key] = axis.Value;
            axisQueue.Clear();
            foreach (KeyCode key in pressQueue)
            {
                if (held.Add(key)) down.Add(key);
            }
            foreach (KeyCode key in releaseQueue)
            {
                if (!pressQueue.Contains(key) && held.Remove(key)) up.Add(key);
            }
            pressQueue.Clear();
            releaseQueue.RemoveWhere(k => !held.Contains(k));
        }

        internal static void Clear()
        {
            held.Clear();
            down.Clear();
            up.Clear();
            pressQueue.Clear();
            releaseQueue.Clear();
            axes.Clear();
            axisQueue.Clear();
            mousePosition = Vector3.zero;
        }
    }
}
