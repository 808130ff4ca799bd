// Stand-in for HoloToolkit's SolverBodyLock (HoloToolkit.Unity): holds the offset in front of the user.
using UnityEngine;

namespace HoloToolkit.Unity
{
    /// <summary>
    /// Keeps the object at an offset from the user's body. No headset moves in the stand-in, so
    /// it only holds the offset (the engine stand-in has no camera to follow yet).
    /// </summary>
    public class SolverBodyLock : MonoBehaviour
    {
        public Vector3 offset = new Vector3(0f, 0f, 1f);
    }
}
