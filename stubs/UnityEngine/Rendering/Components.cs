// Stand-in for Unity engine components that draw or animate (UnityEngine): Camera, Animator,
// Animation, LineRenderer, ParticleSystem, CharacterController; they hold the values the code
// sets and report the state it asks for; nothing is drawn or animated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;

        public Pose(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

    }

    public class Camera : Behaviour
    {
        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
        [field: SerializeField] public float nearClipPlane { get; set; } = 0.3f;
        [field: SerializeField] public bool orthographic { get; set; }
        [field: SerializeField] public float orthographicSize { get; set; } = 5f;
        [field: SerializeField] public float aspect { get; set; } = 16f / 9f;
        public RenderTexture targetTexture { get; set; }

        /// <summary>The first enabled camera tagged MainCamera, as in Unity.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.FindObjectsOfType<Camera>())
                {
                    if (c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        /// <summary>The stand-in renders nothing.</summary>
        public void Render() { }

        /// <summary>A perspective projection: (0,0) bottom left, (1,1) top right, z the distance in front.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (orthographic)
            {
                float halfH = orthographicSize, halfW = orthographicSize * aspect;
                return new Vector3(0.5f + local.x / (2f * halfW), 0.5f + local.y / (2f * halfH), local.z);
            }
            float z = local.z;
            float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(z) < 1e-6f) z = 1e-6f;
            float y = local.y / (z * tanHalf);
            float x = local.x / (z * tanHalf * aspect);
            return new Vector3(0.5f + x * 0.5f, 0.5f + y * 0.5f, local.z);
        }
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class Avatar : Object
    {
    }

    /// <summary>Holds its controller and parameters; no state machine runs.</summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        [field: SerializeField] public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        [field: SerializeField] public Avatar avatar { get; set; }
        [field: SerializeField] public bool applyRootMotion { get; set; }
        [field: SerializeField] public float speed { get; set; } = 1f;

        public void SetBool(string name, bool value) => parameters[name] = value;
        public void SetFloat(string name, float value) => parameters[name] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => parameters[name] = value;
        public float GetFloat(string name) => parameters.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public bool GetBool(string name) => parameters.TryGetValue(name, out object v) && v is bool b && b;
    }

    /// <summary>The legacy animation component: reports playing after Play until Stop.</summary>
    public class Animation : Behaviour
    {
        [field: SerializeField] public bool playAutomatically { get; set; } = true;
        public bool isPlaying { get; private set; }

        public bool Play()
        {
            isPlaying = true;
            return true;
        }

        public void Stop() => isPlaying = false;
    }

    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    /// <summary>A curve through its keys, evaluated linearly between them.</summary>
    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys = new Keyframe[0];

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }

        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                if (time <= keys[i].time)
                {
                    float span = keys[i].time - keys[i - 1].time;
                    float t = span > 0f ? (time - keys[i - 1].time) / span : 1f;
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, t);
                }
            }
            return keys[keys.Length - 1].value;
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public class ParticleSystem : Component
    {
        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem system;
            public bool enabled { get => system != null && system.colorOverLifetimeEnabled; set { if (system != null) system.colorOverLifetimeEnabled = value; } }
        }

        bool colorOverLifetimeEnabled;

        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { system = this };
    }

    /// <summary>Colour overrides for a renderer: kept, not drawn.</summary>
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);
    }

    /// <summary>
    /// A capsule mover, moved by the code that owns it; velocity is what was set, zero at rest.
    /// Its feet are at the transform's position: Move lands them on a collider below, as the
    /// capsule would stand on it; there is no other collision.
    /// </summary>
    public class CharacterController : Component
    {
        /// <summary>How far above the feet the ground is looked for, as Unity's step offset.</summary>
        const float StepOffset = 0.3f;

        [field: SerializeField] public float height { get; set; } = 2f;
        [field: SerializeField] public bool enabled { get; set; } = true;
        public Vector3 velocity { get; internal set; }
        public bool isGrounded { get; private set; }

        public void Move(Vector3 motion)
        {
            Vector3 from = transform.position;
            Vector3 to = from + motion;
            isGrounded = false;
            if (motion.y <= 0f && Physics.Raycast(from + Vector3.up * StepOffset, Vector3.down, out RaycastHit hit,
                    StepOffset - motion.y, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                to.y = hit.point.y;
                isGrounded = true;
            }
            velocity = Time.deltaTime > 0f ? (to - from) / Time.deltaTime : Vector3.zero;
            transform.position = to;
        }
    }
}
