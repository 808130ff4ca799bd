using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Marks a voice zone in room content: players within the radius talk in their own group.
    /// </summary>
    public class AudioZone : MonoBehaviour
    {
        public float radius = 3f;
    }
}
