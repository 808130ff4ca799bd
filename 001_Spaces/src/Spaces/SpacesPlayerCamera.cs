/*
 * Holds a view angle and optional vertical angle limits, by default -90 to 90.
 */
using UnityEngine;

namespace Spaces
{
    public class SpacesPlayerCamera : MonoBehaviour
    {
        private Vector2 _viewAngle;

        public bool clampVerticalAngle = true;
        public float minVerticalAngle = -90f;
        public float maxVerticalAngle = 90f;
    }
}
