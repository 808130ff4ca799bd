// Stand-in for the Unity engine's rendering (UnityEngine): renderers, materials and sprite
// renderers hold the values the code sets; nothing is drawn.
using System;

namespace UnityEngine
{
    /// <summary>A material: only its colour is kept.</summary>
    public class Material : Object
    {
        [field: SerializeField] public Color color { get; set; } = Color.white;
    }

    public class Renderer : Component
    {
        Material instanceMaterial;

        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public Material sharedMaterial { get; set; }

        /// <summary>As in Unity, the first access gives the renderer its own copy of the shared material.</summary>
        /// <summary>The renderer's one material slot, as an array (its own copy, as material gives).</summary>
        public Material[] materials
        {
            get => new[] { material };
            set => material = value != null && value.Length > 0 ? value[0] : null;
        }

        /// <summary>The last property block set (colour overrides).</summary>
        public MaterialPropertyBlock PropertyBlock { get; private set; }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => PropertyBlock = properties;

        public Material material
        {
            get
            {
                if (instanceMaterial == null)
                {
                    instanceMaterial = sharedMaterial != null ? Object.Instantiate(sharedMaterial) : new Material { name = "Default-Material (Instance)" };
                    sharedMaterial = instanceMaterial;
                }
                return instanceMaterial;
            }
            set
            {
                instanceMaterial = value;
                sharedMaterial = value;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class SpriteRenderer : Renderer
    {
        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public Vector2 size { get; set; } = Vector2.one;
    }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        [field: SerializeField] public RenderMode renderMode { get; set; }
        [field: SerializeField] public Camera worldCamera { get; set; }

        public static void ForceUpdateCanvases() { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
    }

    /// <summary>The display: a fixed 1920x1080 at 60 Hz.</summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080, refreshRate = 60 };
    }
}
