using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    /// <summary>
    /// This class handles the visual feedback for the deletable component (delete timer) if utilized
    /// </summary>
    public class DeleteHandler : MonoBehaviour
    {
        /// <summary>
        /// UI is spawned from this canvas
        /// </summary>
        public GameObject Canvas;
        /// <summary>
        /// deleteTimer component is referenced on this image so that it can be filled in
        /// </summary>
        public Image progressCircle;
    }
}
