// Stands in for the Battlehub runtime editor: the scene view component of its handles
// (Battlehub.RTHandles).
using UnityEngine;

namespace Battlehub.RTHandles
{
    /// <summary>The scene view; holds the position of its camera.</summary>
    public class RuntimeSceneComponent : MonoBehaviour
    {
        public Vector3 CameraPosition { get; set; }
    }
}
