// Stand-in for Unity engine services (UnityEngine): Cursor, the clipboard (GUIUtility), the touch
// screen keyboard, ColorUtility and the quality settings; they hold what the code sets.
using System;
using System.Globalization;

namespace UnityEngine
{
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }

        internal static void Reset()
        {
            visible = true;
            lockState = CursorLockMode.None;
        }
    }

    public class GUIUtility
    {
        /// <summary>The clipboard of this process (a test or the host can set it).</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }
    }

    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}{3:X2}", c.r, c.g, c.b, c.a);
        }

        /// <summary>Reads "#RRGGBB" or "#RRGGBBAA" (hex digits only); false for anything else.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 0f);
            if (htmlString == null || htmlString.Length < 1 || htmlString[0] != '#') return false;
            string hex = htmlString.Substring(1);
            if (hex.Length == 6) hex += "FF";
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }

    public static class QualitySettings
    {
        static Rendering.RenderPipelineAsset pipeline;

        /// <summary>The project renders with URP: a URP asset unless the code sets another.</summary>
        public static Rendering.RenderPipelineAsset renderPipeline
        {
            get => pipeline ??= ScriptableObject.CreateInstance<Rendering.Universal.UniversalRenderPipelineAsset>();
            set => pipeline = value;
        }

        internal static void Reset() => pipeline = null;
    }

    public static class LightProbes
    {
        public static void TetrahedralizeAsync() { }
    }
}

namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        float m_RenderScale = 1f;

        /// <summary>Clamped to 0.1..2 as in URP.</summary>
        public float renderScale { get => m_RenderScale; set => m_RenderScale = Mathf.Clamp(value, 0.1f, 2f); }
    }
}

namespace UnityEngine.AI
{
    /// <summary>A navigation mesh agent; the namespace exists for the files' using lines.</summary>
    public class NavMeshAgent : Behaviour
    {
    }
}

namespace UnityEngine.Assertions
{
    /// <summary>The assertions; the namespace exists for the files' using lines.</summary>
    public static class Assert
    {
    }
}

namespace Unity.XR.CoreUtils
{
    /// <summary>The XR rig origin; the namespace exists for the files' using lines.</summary>
    public class XROrigin : UnityEngine.MonoBehaviour
    {
    }
}
