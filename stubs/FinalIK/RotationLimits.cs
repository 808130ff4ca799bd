// Stand-in for RootMotion Final IK's rotation limits: hinge limits clamp; spline and polygonal limits hold their data and leave the rotation as it is.
using UnityEngine;

namespace RootMotion.FinalIK
{
    public abstract class RotationLimit : MonoBehaviour
    {
        public Vector3 axis = Vector3.forward;
        public Quaternion defaultLocalRotation = Quaternion.identity;

        /// <summary>Limits the bone's local rotation (relative to its default rotation); true if it changed.</summary>
        public bool Apply()
        {
            Quaternion relative = Quaternion.Inverse(defaultLocalRotation) * transform.localRotation;
            Quaternion limited = LimitRotation(relative, out bool changed);
            if (changed) transform.localRotation = defaultLocalRotation * limited;
            return changed;
        }

        protected abstract Quaternion LimitRotation(Quaternion rotation, out bool changed);
    }

    /// <summary>A hinge: only the turn about the axis is kept, clamped to min..max degrees when useLimits is on.</summary>
    public class RotationLimitHinge : RotationLimit
    {
        public bool useLimits = true;
        public float min = -45f;
        public float max = 90f;
        public float zeroAxisDisplayOffset;

        protected override Quaternion LimitRotation(Quaternion rotation, out bool changed)
        {
            Vector3 a = axis.normalized;
            if (a == Vector3.zero)
            {
                changed = false;
                return rotation;
            }
            // The twist part of the rotation about the axis.
            float along = rotation.x * a.x + rotation.y * a.y + rotation.z * a.z;
            float angle = 2f * Mathf.Atan2(along, rotation.w) * Mathf.Rad2Deg;
            if (angle > 180f) angle -= 360f;
            if (angle < -180f) angle += 360f;
            if (useLimits) angle = Mathf.Clamp(angle, min, max);
            Quaternion result = Quaternion.AngleAxis(angle, a);
            changed = result != rotation;
            return result;
        }
    }

    /// <summary>A swing limit along a curve (the curve waits for the engine stand-in's AnimationCurve); the rotation is left as it is.</summary>
    public class RotationLimitSpline : RotationLimit
    {
        public float twistLimit = 180f;
        public AnimationCurve spline = new AnimationCurve();

        protected override Quaternion LimitRotation(Quaternion rotation, out bool changed)
        {
            changed = false;
            return rotation;
        }
    }

    /// <summary>A swing limit by a polygon of points; the data is held and the rotation left as it is.</summary>
    public class RotationLimitPolygonal : RotationLimit
    {
        [System.Serializable]
        public class LimitPoint
        {
            public Vector3 point;
            public float tangentWeight = 1f;
        }

        [System.Serializable]
        public class ReachCone
        {
        }

        public float twistLimit = 180f;
        public int smoothIterations;
        public LimitPoint[] points = new LimitPoint[0];
        public Vector3[] P = new Vector3[0];
        public ReachCone[] reachCones = new ReachCone[0];

        protected override Quaternion LimitRotation(Quaternion rotation, out bool changed)
        {
            changed = false;
            return rotation;
        }
    }
}
