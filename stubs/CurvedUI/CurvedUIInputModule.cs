// Stand-in for CurvedUI's input module (global, as in the package): the control method the rigs choose.
using UnityEngine;

public class CurvedUIInputModule : MonoBehaviour
{
    public enum CUIControlMethod
    {
        MOUSE = 0,
        GAZE = 1,
        WORLD_MOUSE = 2,
        CUSTOM_RAY = 3,
    }

    /// <summary>How pointers reach curved canvases; shared by all modules, as in CurvedUI.</summary>
    public static CUIControlMethod ControlMethod { get; set; } = CUIControlMethod.MOUSE;

    /// <summary>The camera whose pointer rays reach the canvases.</summary>
    public Camera EventCamera { get; set; }
}
