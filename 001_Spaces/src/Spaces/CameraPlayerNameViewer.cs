/*
 * Each frame, this asks to show the info display of every player whose head is close to the
 * camera, in front of it, and near the centre of the view. All checks compare squared lengths.
 * This component only calls ShowInfo and never hides the info display.
 */
using Spaces.Common;
using UnityEngine;

namespace Spaces
{
    public class CameraPlayerNameViewer : MonoBehaviour
    {
        [SerializeField] private Camera _camera = null;
        /// <summary>
        /// 0.7071 is the distance from the viewport centre to a corner, √(0.5² + 0.5²). At that
        /// radius, every on-screen head passes the check.
        /// </summary>
        [Range(0, 0.7071f)]
        public float DisplayRadius = 0.3f;
        public float DisplayDistance = 15;

        private void Update()
        {
            if (SpacesPlayer.allPlayers is not { Count: > 0 })
            {
                return;
            }
            
            // With the default distance of 15, heads are compared against 225.
            var sqrDistance = DisplayDistance * DisplayDistance;
            var sqrRadius = DisplayRadius * DisplayRadius;
            foreach (SpacesPlayer player in SpacesPlayer.allPlayers)
            {
                // A list entry can be a destroyed object. These entries are skipped, as are
                // players with no info object.
                if (player == null)
                {
                    continue;
                }
                if (player.infoObject == null)
                {
                    continue;
                }
                // This cheap distance check runs before the viewport projection.
                if ((player.headTransform.position - _camera.transform.position).sqrMagnitude > sqrDistance)
                {
                    continue;
                }
                // Viewport runs 0 to 1 on each axis, so subtracting 0.5 measures from the view
                // centre; a negative depth is a head behind the camera.
                var viewportPoint = _camera.WorldToViewportPoint(player.headTransform.position);
                var uv = (Vector2)viewportPoint - new Vector2(0.5f, 0.5f);
                // Example with the default radius of 0.3: viewport (0.7, 0.6) gives uv (0.2, 0.1).
                // Its squared length is 0.05, which is within 0.09, so the info is shown.
                if (viewportPoint.z < 0 || uv.sqrMagnitude > sqrRadius)
                {
                    continue;
                }
                player.infoObject.ShowInfo();
            }
        }
    }
}
