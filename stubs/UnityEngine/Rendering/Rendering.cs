// Stand-in for the Unity engine's rendering (UnityEngine): renderers, materials and sprite
// renderers hold the values the code sets; nothing is drawn.
using System;

namespace UnityEngine
{
    /// <summary>A material: only its colour is kept.</summary>
    public class Material : Object
    {
        readonly System.Collections.Generic.Dictionary<string, Color> colors = new System.Collections.Generic.Dictionary<string, Color>();

        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public Texture mainTexture { get; set; }

        public Material() { }

        /// <summary>A copy of the source's values.</summary>
        public Material(Material source)
        {
            if (source == null) return;
            color = source.color;
            mainTexture = source.mainTexture;
            foreach (var pair in source.colors) colors[pair.Key] = pair.Value;
            name = source.name;
        }

        /// <summary>"_Color" and "_BaseColor" are the main colour, as in Unity's built-in and URP shaders.</summary>
        public void SetColor(string name, Color value)
        {
            if (name == "_Color" || name == "_BaseColor") color = value;
            else colors[name] = value;
        }

        public Color GetColor(string name) =>
            name == "_Color" || name == "_BaseColor" ? color : colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);
    }

    public class Renderer : Component
    {
        Material instanceMaterial;

        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public Material sharedMaterial { get; set; }

        /// <summary>Art is a blank placeholder: a unit cube around the object, scaled as it is.</summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);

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
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        [field: SerializeField] public bool updateWhenOffscreen { get; set; }

        readonly System.Collections.Generic.Dictionary<int, float> blendShapeWeights = new System.Collections.Generic.Dictionary<int, float>();

        public void SetBlendShapeWeight(int index, float value) => blendShapeWeights[index] = value;
    }

    /// <summary>A mesh: placeholder art has no vertices unless the code sets them.</summary>
    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        /// <summary>The blend shapes' names; placeholder art has none.</summary>
        internal System.Collections.Generic.List<string> blendShapeNames { get; } = new System.Collections.Generic.List<string>();

        public int GetBlendShapeIndex(string blendShapeName) => blendShapeNames.IndexOf(blendShapeName);
    }

    public class MeshFilter : Component
    {
        Mesh instance;

        [field: SerializeField] public Mesh sharedMesh { get; set; }

        /// <summary>As in Unity, the first access gives the filter its own copy of the shared mesh.</summary>
        public Mesh mesh
        {
            get
            {
                if (instance == null)
                {
                    instance = new Mesh { name = (sharedMesh != null ? sharedMesh.name : "Mesh") + " Instance", vertices = sharedMesh != null ? (Vector3[])sharedMesh.vertices.Clone() : new Vector3[0] };
                    sharedMesh = instance;
                }
                return instance;
            }
            set
            {
                instance = value;
                sharedMesh = value;
            }
        }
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
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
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

namespace UnityEngine
{
    /// <summary>A 4x4 matrix: only the identity is used (as the gizmo matrix).</summary>
    public struct Matrix4x4
    {
        public float m00, m11, m22, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };
    }
}
