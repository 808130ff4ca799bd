using System;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// One point of a drawn line, in the drawing's local space; saved with the drawing's
    /// properties.
    /// </summary>
    [Serializable]
    public struct DrawPoint
    {
        public Vector3 position;
    }
}
