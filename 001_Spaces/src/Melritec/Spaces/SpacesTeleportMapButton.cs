using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// A destination of the teleport map: where the player lands and the button's text.
    /// </summary>
    public class SpacesTeleportMapButton : MonoBehaviour
    {
        public Transform target;
        public string buttonText;
    }
}
