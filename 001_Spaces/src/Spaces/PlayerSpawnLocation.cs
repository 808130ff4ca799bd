using UnityEngine;

namespace Spaces
{
    /// <summary>
    /// Marks a place in a room where the player may start; its pose is the start pose.
    /// </summary>
    public class PlayerSpawnLocation : MonoBehaviour
    {
        public Pose GetStartPose()
        {
            return new Pose(transform.position, transform.rotation);
        }
    }
}
