using System.Linq;

namespace Melritec.Spaces
{
    /// <summary>
    /// The saved form of a drawing: colour as "#RRGGBBAA", the point count and the points.
    /// </summary>
    [System.Serializable]
    public class DrawProperties : AdditionalWorkspaceProperties
    {
        public string CurrentColor;
        public int PointCount;
        public DrawPoint[] DrawPoints;

        /// <summary>
        /// Equality compares colour, count and the points by value; the base class fields are
        /// ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is DrawProperties other)
            {
                return CurrentColor == other.CurrentColor &&
                       PointCount == other.PointCount &&
                       (DrawPoints == other.DrawPoints ||
                        DrawPoints != null && other.DrawPoints != null && DrawPoints.SequenceEqual(other.DrawPoints));
            }
            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
