using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Restores saved drawings onto the Draw of a spawned workspace object.
    /// </summary>
    public static class DrawController
    {
        public static void RestoreDraw(Draw draw, DrawProperties drawProperties)
        {
            if (ColorUtility.TryParseHtmlString(drawProperties.CurrentColor, out Color color))
            {
                draw.CurrentColor = color;
            }
            draw.DrawPoints = new List<DrawPoint>(drawProperties.DrawPoints);
            draw.PointCount = drawProperties.PointCount;
            draw.UpdateLine();
        }
    }
}
