using UnityEngine;

namespace Spaces.Common
{
    /// <summary>
    /// A player in the room, on the player prefab of every client.
    /// </summary>
    public class SpacesPlayer : MonoBehaviour
    {
    }
}
