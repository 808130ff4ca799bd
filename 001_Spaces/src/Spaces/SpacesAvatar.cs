using UnityEngine;

namespace Spaces
{
    /// <summary>
    /// The visible parts of a player's avatar: head and hand models, shown or removed with it.
    /// </summary>
    public class SpacesAvatar : MonoBehaviour
    {
        public Transform headModel;
        public Transform leftHandModel;
        public Transform rightHandModel;
    }
}
