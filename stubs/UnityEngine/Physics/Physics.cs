// Stand-in for the Unity engine's physics (UnityEngine): box, sphere and capsule colliders,
// rigidbodies that move by their velocity, joints that hold their values, ray and sphere casts,
// and the trigger and collision messages of overlapping colliders each fixed step. No solver.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        [field: SerializeField] public float mass { get; set; } = 1f;
        [field: SerializeField] public float drag { get; set; }
        [field: SerializeField] public float angularDrag { get; set; } = 0.05f;
        [field: SerializeField] public bool isKinematic { get; set; }
        [field: SerializeField] public bool useGravity { get; set; } = true;
        [field: SerializeField] public Vector3 velocity { get; set; }
        [field: SerializeField] public Vector3 angularVelocity { get; set; }

        // Accelerations (linear, angular) of the continuous force modes, applied at the next fixed step.
        internal Vector3 pendingAcceleration;
        internal Vector3 pendingAngularAcceleration;

        /// <summary>
        /// Setting position or rotation moves the transform at once, unlike Unity, where a value
        /// set on a rigidbody reaches the transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>The force, and its torque about the position (inertia taken as the mass).</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) =>
            Apply(force, Vector3.Cross(position - transform.position, force), mode);
        /// <summary>
        /// Does nothing, since no body sleeps in this stub; in Unity it wakes a sleeping rigidbody.
        /// </summary>
        public void WakeUp() { }

        void Apply(Vector3 force, Vector3 torque, ForceMode mode)
        {
            if (isKinematic) return;
            float perMass = 1f / Math.Max(mass, 1e-7f);
            switch (mode)
            {
                case ForceMode.Force:
                    pendingAcceleration += force * perMass;
                    pendingAngularAcceleration += torque * perMass;
                    break;
                case ForceMode.Acceleration:
                    pendingAcceleration += force;
                    pendingAngularAcceleration += torque;
                    break;
                case ForceMode.Impulse:
                    velocity += force * perMass;
                    angularVelocity += torque * perMass;
                    break;
                case ForceMode.VelocityChange:
                    velocity += force;
                    angularVelocity += torque;
                    break;
            }
        }

        /// <summary>One fixed step: gravity and forces, drag, then the move by the velocities.</summary>
        internal void Integrate(float dt)
        {
            if (isKinematic) return;
            velocity += ((useGravity ? Physics.gravity : Vector3.zero) + pendingAcceleration) * dt;
            angularVelocity += pendingAngularAcceleration * dt;
            pendingAcceleration = pendingAngularAcceleration = Vector3.zero;
            velocity *= Math.Max(0f, 1f - drag * dt);
            angularVelocity *= Math.Max(0f, 1f - angularDrag * dt);
            if (velocity.sqrMagnitude > 0f) transform.position += velocity * dt;
            if (angularVelocity.sqrMagnitude > 0f)
            {
                transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * transform.rotation;
            }
        }
    }

    public abstract class Collider : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => WorldShape().Bounds();
        public Vector3 ClosestPoint(Vector3 position) => WorldShape().ClosestPoint(position);

        internal Shape WorldShape() => ShapeAt(transform.position, transform.rotation);
        /// <summary>The shape in world space as if the transform stood at position and rotation.</summary>
        internal abstract Shape ShapeAt(Vector3 position, Quaternion rotation);

        internal Vector3 WorldCenter(Vector3 position, Quaternion rotation, Vector3 center) =>
            position + rotation * Vector3.Scale(transform.lossyScale, center);
    }

    public class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation)
        {
            Vector3 s = Vector3.Scale(size, transform.lossyScale);
            return Shape.Box(WorldCenter(position, rotation, center), rotation, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)) * 0.5f);
        }
    }

    public class SphereCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation)
        {
            Vector3 s = transform.lossyScale;
            Vector3 c = WorldCenter(position, rotation, center);
            return Shape.Segment(c, c, Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))));
        }
    }

    public class CapsuleCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        [field: SerializeField] public float height { get; set; } = 2f;
        /// <summary>0 = x, 1 = y, 2 = z.</summary>
        [field: SerializeField] public int direction { get; set; } = 1;

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation)
        {
            int axis = Mathf.Clamp(direction, 0, 2);
            Vector3 s = transform.lossyScale;
            Vector3 unit = Vector3.zero;
            unit[axis] = 1f;
            float r = Math.Abs(radius) * Math.Max(Math.Abs(s[(axis + 1) % 3]), Math.Abs(s[(axis + 2) % 3]));
            float halfSegment = Math.Max(0f, Math.Abs(height * s[axis]) * 0.5f - r);
            Vector3 c = WorldCenter(position, rotation, center);
            Vector3 along = rotation * unit * halfSegment;
            return Shape.Segment(c - along, c + along, r);
        }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        /// <summary>
        /// This and transform give the object of the other collider itself, unlike Unity, which
        /// gives the object of that collider's rigidbody when it has one.
        /// </summary>
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Vector3 relativeVelocity { get; internal set; }
        public ContactPoint[] contacts { get; internal set; } = new ContactPoint[0];
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// The hit collider's own transform, unlike Unity, which gives the transform of the hit
        /// collider's rigidbody when it has one.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct Ray
    {
        public Vector3 origin { get; set; }
        /// <summary>
        /// A direction set here is stored as given, unlike Unity, which normalizes it; Cast
        /// normalizes the direction before use, so casts are unaffected.
        /// </summary>
        public Vector3 direction { get; set; }

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

    }

    public struct Plane
    {
        public Vector3 normal { get; set; }
        public float distance { get; set; }

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            normal = inNormal.normalized;
            distance = -Vector3.Dot(normal, inPoint);
        }

        public Vector3 ClosestPointOnPlane(Vector3 point) => point - normal * GetDistanceToPoint(point);
        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;
    }

    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = Vector3.Min(min, point), hi = Vector3.Max(max, point);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.center - bounds.extents);
            Encapsulate(bounds.center + bounds.extents);
        }
    }

    public class Joint : Component
    {
    }

    /// <summary>
    /// The hinge angle is a settable held value here, unlike Unity, where HingeJoint.angle is
    /// read-only and reported by the physics engine.
    /// </summary>
    public class HingeJoint : Joint
    {
        /// <summary>The angle the hinge stands at, in degrees (held value; no solver).</summary>
        [field: SerializeField] public float angle { get; set; }
    }

    public struct SoftJointLimit
    {
        [field: SerializeField] public float limit { get; set; }
    }

    public class ConfigurableJoint : Joint
    {
        [field: SerializeField] public SoftJointLimit linearLimit { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsWorld.Cast(ray.origin, ray.direction, 0f, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsWorld.Cast(origin, direction, 0f, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>The sphere swept along the ray: the ray against each shape grown by the radius.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsWorld.Cast(origin, direction, radius, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsWorld.OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation) =>
            collider.ShapeAt(position, rotation).ClosestPoint(point);
        /// <summary>
        /// Empty: every query and step here reads the transforms afresh, so there is nothing to
        /// sync, whereas Unity pushes pending transform changes into its physics scene.
        /// </summary>
        public static void SyncTransforms() { }
    }
}
