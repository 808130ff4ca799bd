// Part of the stand-in for the Unity engine's physics: the fixed step, contact messages and the queries.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    internal static class PhysicsWorld
    {
        sealed class Pair
        {
            public Collider a;
            public Collider b;
            public bool trigger;
            public (int, int, bool) key;
            public Vector3 point;
            // Points from b towards a.
            public Vector3 normal;
        }

        // The touching pairs of the last step, in creation order of their colliders.
        static List<Pair> touching = new List<Pair>();

        /// <summary>Enabled colliders on active objects of the loaded scenes, in creation order.</summary>
        static Collider[] Colliders() =>
            Object.FindAll(typeof(Collider), false).Cast<Collider>().Where(c => c.enabled).OrderBy(c => c.GetInstanceID()).ToArray();

        static bool Live(Collider c) => c != null && c.enabled && c.gameObject.activeInHierarchy;

        /// <summary>
        /// UseGlobal always counts as Collide here, unlike Unity, where it follows
        /// Physics.queriesHitTriggers; that setting is true by default, so the results match only
        /// while it is left unchanged.
        /// </summary>
        static bool Queried(Collider c, int layerMask, QueryTriggerInteraction query) =>
            ((1 << c.gameObject.layer) & layerMask) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore);

        /// <summary>The nearest hit of a ray, or of a sphere of the given radius swept along it.</summary>
        internal static bool Cast(Vector3 origin, Vector3 direction, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude == 0f) return false;
            bool hit = false;
            foreach (Collider c in Colliders())
            {
                if (!Queried(c, layerMask, query) || !c.WorldShape().Cast(origin, d, radius, out float distance, out Vector3 normal)) continue;
                if (distance > maxDistance || hit && distance >= hitInfo.distance) continue;
                hit = true;
                hitInfo = new RaycastHit { point = origin + d * distance - normal * radius, normal = normal, distance = distance, collider = c };
            }
            return hit;
        }

        internal static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query) =>
            Colliders().Where(c => Queried(c, layerMask, query) && c.WorldShape().Distance(position) <= radius).ToArray();

        /// <summary>One fixed step: rigidbodies integrate, then contact messages are sent.</summary>
        internal static void Step(float dt)
        {
            foreach (Rigidbody body in Object.FindAll(typeof(Rigidbody), false).Cast<Rigidbody>().OrderBy(r => r.GetInstanceID()).ToArray())
            {
                body.Integrate(dt);
            }
            List<Pair> previous = touching;
            touching = FindTouching();
            var before = new HashSet<(int, int, bool)>(previous.Select(p => p.key));
            var now = new HashSet<(int, int, bool)>(touching.Select(p => p.key));
            // Colliders disabled, deactivated or destroyed since lose their pairs without an exit.
            foreach (Pair p in previous.Where(p => !now.Contains(p.key)).ToArray()) Send(p, "Exit");
            foreach (Pair p in touching.Where(p => !before.Contains(p.key)).ToArray()) Send(p, "Enter");
            foreach (Pair p in touching.Where(p => before.Contains(p.key)).ToArray()) Send(p, "Stay");
        }

        static List<Pair> FindTouching()
        {
            Collider[] colliders = Colliders();
            Shape[] shapes = colliders.Select(c => c.WorldShape()).ToArray();
            Bounds[] bounds = shapes.Select(s => s.Bounds()).ToArray();
            Rigidbody[] bodies = colliders.Select(c => c.attachedRigidbody).ToArray();
            var pairs = new List<Pair>();
            for (int i = 0; i < colliders.Length; i++)
            {
                for (int j = i + 1; j < colliders.Length; j++)
                {
                    // Layers play no part in which pairs touch here, unlike Unity, which skips
                    // pairs whose layers are set not to collide.
                    Rigidbody ra = bodies[i], rb = bodies[j];
                    if (ra == null && rb == null || ra != null && ra == rb) continue;
                    bool trigger = colliders[i].isTrigger || colliders[j].isTrigger;
                    if (!trigger && (ra == null || ra.isKinematic) && (rb == null || rb.isKinematic)) continue;
                    if (!Overlap(bounds[i], bounds[j]) || !Shape.Touch(shapes[i], shapes[j], out Vector3 point, out Vector3 normal)) continue;
                    pairs.Add(new Pair
                    {
                        a = colliders[i],
                        b = colliders[j],
                        trigger = trigger,
                        key = (colliders[i].GetInstanceID(), colliders[j].GetInstanceID(), trigger),
                        point = point,
                        normal = normal,
                    });
                }
            }
            return pairs;
        }

        static bool Overlap(Bounds a, Bounds b)
        {
            Vector3 d = a.center - b.center, reach = a.extents + b.extents;
            return Math.Abs(d.x) <= reach.x && Math.Abs(d.y) <= reach.y && Math.Abs(d.z) <= reach.z;
        }

        static void Send(Pair p, string phase)
        {
            if (!Live(p.a) || !Live(p.b)) return;
            if (p.trigger)
            {
                Deliver(p.a, "OnTrigger" + phase, p.b);
                if (Live(p.a) && Live(p.b)) Deliver(p.b, "OnTrigger" + phase, p.a);
                return;
            }
            Deliver(p.a, "OnCollision" + phase, MakeCollision(p.a, p.b, p.point, p.normal, phase != "Exit"));
            if (Live(p.a) && Live(p.b)) Deliver(p.b, "OnCollision" + phase, MakeCollision(p.b, p.a, p.point, -p.normal, phase != "Exit"));
        }

        static Collision MakeCollision(Collider self, Collider other, Vector3 point, Vector3 normal, bool touchingNow)
        {
            Rigidbody mine = self.attachedRigidbody, theirs = other.attachedRigidbody;
            return new Collision
            {
                collider = other,
                // As in Unity: the other body's velocity as seen from this one.
                relativeVelocity = (theirs != null ? theirs.velocity : Vector3.zero) - (mine != null ? mine.velocity : Vector3.zero),
                contacts = touchingNow ? new[] { new ContactPoint { point = point, normal = normal } } : new ContactPoint[0],
            };
        }

        /// <summary>A message to every script of the collider's object, and of its rigidbody's object when that is another.</summary>
        static void Deliver(Collider collider, string message, object argument)
        {
            Rigidbody body = collider.attachedRigidbody;
            SendAll(collider.gameObject, message, argument);
            if (body != null && body.gameObject != collider.gameObject) SendAll(body.gameObject, message, argument);
        }

        static void SendAll(GameObject go, string message, object argument)
        {
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
            {
                if (!mb.destroyed) Messages.Send(mb, message, argument);
            }
        }
    }
}
