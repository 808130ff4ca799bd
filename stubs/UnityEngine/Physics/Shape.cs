// Part of the stand-in for the Unity engine's physics: collider shapes, their bounds, closest points, casts and overlaps.
using System;

namespace UnityEngine
{
    internal struct Shape
    {
        public bool isBox;
        public Vector3 center;
        // Sphere and capsule: the segment a-b swept by radius (a == b for a sphere).
        public Vector3 a;
        public Vector3 b;
        public float radius;
        // Box: unit axes and half extents.
        public Vector3 x;
        public Vector3 y;
        public Vector3 z;
        public Vector3 half;

        public static Shape Box(Vector3 center, Quaternion rotation, Vector3 half) => new Shape
        {
            isBox = true,
            center = center,
            a = center,
            b = center,
            x = rotation * Vector3.right,
            y = rotation * Vector3.up,
            z = rotation * Vector3.forward,
            half = half,
        };

        public static Shape Segment(Vector3 a, Vector3 b, float radius) => new Shape
        {
            center = (a + b) * 0.5f,
            a = a,
            b = b,
            radius = radius,
        };

        Vector3 Axis(int i) => i == 0 ? x : i == 1 ? y : z;

        Vector3 ToLocal(Vector3 p)
        {
            Vector3 d = p - center;
            return new Vector3(Vector3.Dot(d, x), Vector3.Dot(d, y), Vector3.Dot(d, z));
        }

        Vector3 ToWorld(Vector3 local) => center + x * local.x + y * local.y + z * local.z;

        Vector3 ClampToBox(Vector3 p)
        {
            Vector3 l = ToLocal(p);
            return ToWorld(new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z)));
        }

        public Bounds Bounds()
        {
            if (!isBox)
            {
                var r = new Vector3(radius, radius, radius);
                Vector3 lo = Vector3.Min(a, b) - r, hi = Vector3.Max(a, b) + r;
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
            var extents = new Vector3(
                Math.Abs(x.x) * half.x + Math.Abs(y.x) * half.y + Math.Abs(z.x) * half.z,
                Math.Abs(x.y) * half.x + Math.Abs(y.y) * half.y + Math.Abs(z.y) * half.z,
                Math.Abs(x.z) * half.x + Math.Abs(y.z) * half.y + Math.Abs(z.z) * half.z);
            return new Bounds(center, extents * 2f);
        }

        /// <summary>The point of the shape nearest to p; p itself when it is inside.</summary>
        public Vector3 ClosestPoint(Vector3 p)
        {
            if (isBox) return ClampToBox(p);
            Vector3 q = ClosestOnSegment(a, b, p);
            Vector3 d = p - q;
            return d.sqrMagnitude <= radius * radius ? p : q + d.normalized * radius;
        }

        public float Distance(Vector3 p) => (ClosestPoint(p) - p).magnitude;

        // ---- casts ----

        /// <summary>A ray (unit direction) against this shape grown by inflate; no hit when it starts inside.</summary>
        public bool Cast(Vector3 origin, Vector3 direction, float inflate, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity;
            normal = Vector3.zero;
            if (!isBox)
            {
                if ((origin - ClosestOnSegment(a, b, origin)).magnitude <= radius + inflate) return false;
                return RaySegment(origin, direction, a, b, radius + inflate, ref distance, ref normal);
            }
            if (Distance(origin) <= inflate) return false;
            // A box grown by a radius: the box grown along each axis alone, and its edges as capsules.
            bool hit = false;
            for (int i = 0; i < 3; i++)
            {
                Vector3 grown = half;
                grown[i] += inflate;
                hit |= RayBox(origin, direction, grown, ref distance, ref normal);
            }
            if (inflate <= 0f) return hit;
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3, k = (i + 2) % 3;
                for (int s = 0; s < 4; s++)
                {
                    Vector3 side = Axis(j) * (half[j] * ((s & 1) == 0 ? -1f : 1f)) + Axis(k) * (half[k] * ((s & 2) == 0 ? -1f : 1f));
                    hit |= RaySegment(origin, direction, center + side - Axis(i) * half[i], center + side + Axis(i) * half[i], inflate, ref distance, ref normal);
                }
            }
            return hit;
        }

        /// <summary>Slab test against the box with the given half extents, from outside; keeps the nearer hit.</summary>
        bool RayBox(Vector3 origin, Vector3 direction, Vector3 h, ref float best, ref Vector3 normal)
        {
            Vector3 o = ToLocal(origin);
            var d = new Vector3(Vector3.Dot(direction, x), Vector3.Dot(direction, y), Vector3.Dot(direction, z));
            float enter = 0f, exit = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (Math.Abs(o[i]) > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > enter || axis < 0 && near >= enter)
                {
                    enter = near;
                    axis = i;
                    sign = d[i] > 0f ? -1f : 1f;
                }
                exit = Math.Min(exit, far);
                if (enter > exit) return false;
            }
            if (axis < 0 || enter < 0f || enter >= best) return false;
            best = enter;
            normal = Axis(axis) * sign;
            return true;
        }

        /// <summary>A ray from outside against a segment swept by r (a sphere when a == b); keeps the nearer hit.</summary>
        static bool RaySegment(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, float r, ref float best, ref Vector3 normal)
        {
            bool hit = RaySphere(origin, direction, a, r, ref best, ref normal);
            hit |= RaySphere(origin, direction, b, r, ref best, ref normal);
            Vector3 axis = b - a;
            float length = axis.magnitude;
            if (length < 1e-6f) return hit;
            Vector3 u = axis / length, m = origin - a;
            Vector3 dp = direction - u * Vector3.Dot(direction, u), mp = m - u * Vector3.Dot(m, u);
            float qa = Vector3.Dot(dp, dp), qb = Vector3.Dot(mp, dp), qc = Vector3.Dot(mp, mp) - r * r;
            float disc = qb * qb - qa * qc;
            if (qa < 1e-12f || disc < 0f) return hit;
            float t = (-qb - (float)Math.Sqrt(disc)) / qa;
            float s = Vector3.Dot(m + direction * t, u);
            if (t < 0f || t >= best || s < 0f || s > length) return hit;
            best = t;
            normal = (origin + direction * t - (a + u * s)).normalized;
            return true;
        }

        static bool RaySphere(Vector3 origin, Vector3 direction, Vector3 c, float r, ref float best, ref Vector3 normal)
        {
            Vector3 m = origin - c;
            float qb = Vector3.Dot(m, direction), qc = Vector3.Dot(m, m) - r * r;
            float disc = qb * qb - qc;
            if (disc < 0f) return false;
            float t = -qb - (float)Math.Sqrt(disc);
            if (t < 0f || t >= best) return false;
            best = t;
            normal = (origin + direction * t - c).normalized;
            return true;
        }

        // ---- overlaps ----

        /// <summary>Whether two shapes overlap; then a contact point between them and the normal pointing from other towards self.</summary>
        public static bool Touch(Shape self, Shape other, out Vector3 point, out Vector3 normal)
        {
            if (self.isBox && other.isBox) return BoxBox(self, other, out point, out normal);
            if (self.isBox)
            {
                bool touching = Touch(other, self, out point, out normal);
                normal = -normal;
                return touching;
            }
            Vector3 p, q;
            if (other.isBox)
            {
                p = other.ClosestOnSegmentToBox(self.a, self.b);
                q = other.ClampToBox(p);
            }
            else
            {
                ClosestSegmentSegment(self.a, self.b, other.a, other.b, out p, out q);
            }
            Vector3 d = p - q;
            float reach = self.radius + other.radius;
            point = Vector3.zero;
            normal = Vector3.zero;
            if (d.sqrMagnitude > reach * reach) return false;
            float distance = d.magnitude;
            if (distance > 1e-6f) normal = d / distance;
            else if (other.isBox) normal = other.FaceNormal(p);
            else normal = (self.center - other.center).sqrMagnitude > 1e-12f ? (self.center - other.center).normalized : Vector3.up;
            point = (p - normal * self.radius + q + normal * other.radius) * 0.5f;
            return true;
        }

        /// <summary>The outward normal of the box face nearest to a point inside it.</summary>
        Vector3 FaceNormal(Vector3 p)
        {
            Vector3 l = ToLocal(p);
            int best = 0;
            for (int i = 1; i < 3; i++)
            {
                if (half[i] - Math.Abs(l[i]) < half[best] - Math.Abs(l[best])) best = i;
            }
            return Axis(best) * (l[best] < 0f ? -1f : 1f);
        }

        /// <summary>The point of segment a-b nearest to the box (the distance is convex along the segment).</summary>
        Vector3 ClosestOnSegmentToBox(Vector3 a, Vector3 b)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40 && (b - a).sqrMagnitude > 1e-12f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Distance(Vector3.LerpUnclamped(a, b, m1)) <= Distance(Vector3.LerpUnclamped(a, b, m2))) hi = m2;
                else lo = m1;
            }
            return Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f);
        }

        /// <summary>Separating-axis test of two oriented boxes over their 15 axes.</summary>
        static bool BoxBox(Shape self, Shape other, out Vector3 point, out Vector3 normal)
        {
            point = Vector3.zero;
            normal = Vector3.zero;
            Vector3 between = self.center - other.center;
            float least = float.PositiveInfinity;
            for (int n = 0; n < 15; n++)
            {
                Vector3 axis = n < 3 ? self.Axis(n) : n < 6 ? other.Axis(n - 3) : Vector3.Cross(self.Axis((n - 6) / 3), other.Axis((n - 6) % 3));
                if (axis.sqrMagnitude < 1e-6f) continue;
                axis = axis.normalized;
                float overlap = self.Extent(axis) + other.Extent(axis) - Math.Abs(Vector3.Dot(between, axis));
                if (overlap < 0f) return false;
                if (overlap < least)
                {
                    least = overlap;
                    normal = Vector3.Dot(between, axis) < 0f ? -axis : axis;
                }
            }
            // Every box pair gets one contact point, midway between the clamped points, unlike
            // Unity, which may report several points for a box resting on a face.
            Vector3 onOther = other.ClampToBox(self.center);
            point = (onOther + self.ClampToBox(onOther)) * 0.5f;
            return true;
        }

        float Extent(Vector3 axis) =>
            Math.Abs(Vector3.Dot(x, axis)) * half.x + Math.Abs(Vector3.Dot(y, axis)) * half.y + Math.Abs(Vector3.Dot(z, axis)) * half.z;

        static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float length = ab.sqrMagnitude;
            return length < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / length);
        }

        /// <summary>The nearest points of segments p1-q1 and p2-q2 (Ericson, Real-Time Collision Detection 5.1.9).</summary>
        static void ClosestSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            const float eps = 1e-12f;
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s = 0f, t = 0f;
            if (a > eps || e > eps)
            {
                if (a <= eps)
                {
                    t = Mathf.Clamp01(f / e);
                }
                else
                {
                    float c = Vector3.Dot(d1, r);
                    if (e <= eps)
                    {
                        s = Mathf.Clamp01(-c / a);
                    }
                    else
                    {
                        float b = Vector3.Dot(d1, d2), denominator = a * e - b * b;
                        s = denominator > eps ? Mathf.Clamp01((b * f - c * e) / denominator) : 0f;
                        t = (b * s + f) / e;
                        if (t < 0f)
                        {
                            t = 0f;
                            s = Mathf.Clamp01(-c / a);
                        }
                        else if (t > 1f)
                        {
                            t = 1f;
                            s = Mathf.Clamp01((b - c) / a);
                        }
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }
    }
}
