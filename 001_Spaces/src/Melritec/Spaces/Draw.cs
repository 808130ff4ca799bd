using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// A drawn line, on a board (2D) or in the room (3D), shown by its LineRenderer. The first
    /// PointCount entries of DrawPoints are the line; a board drawing can be erased with a mouse
    /// grab when erasure is enabled.
    /// </summary>
    public class Draw : MonoBehaviour
    {
        public bool isBoardDrawing;
        public bool EnableErasure = true;
        public Color CurrentColor = Color.black;
        public int PointCount;
        public List<DrawPoint> DrawPoints = new List<DrawPoint>();

        /// <summary>
        /// Shows the current points and colour on the line.
        /// </summary>
        public void UpdateLine()
        {
            LineRenderer lineRenderer = GetComponentInChildren<LineRenderer>();
            lineRenderer.material.color = CurrentColor;
            lineRenderer.positionCount = PointCount;
            for (int i = 0; i < PointCount; i++)
            {
                lineRenderer.SetPosition(i, DrawPoints[i].position);
            }
        }
    }
}
