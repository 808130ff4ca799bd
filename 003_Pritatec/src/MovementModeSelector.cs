using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// Movement settings of a rig: the eye height the rig starts with.
    /// </summary>
    public class MovementModeSelector : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Eye height above the floor when the rig starts, in meters.")]
        private float startHeight = 1.7f;

        public float StartHeight => startHeight;
    }
}
