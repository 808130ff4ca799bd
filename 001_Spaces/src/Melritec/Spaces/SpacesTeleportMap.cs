using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Marks a room's teleport map; its SpacesTeleportMapButtons are the destinations.
    /// </summary>
    public class SpacesTeleportMap : MonoBehaviour
    {
    }
}
