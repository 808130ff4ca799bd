// Stands in for the Battlehub runtime editor: the docking layout of its UI controls
// (Battlehub.UIControls.DockPanels).
using UnityEngine;

namespace Battlehub.UIControls.DockPanels
{
    public enum RegionSplitType
    {
        None
    }

    /// <summary>The object of a popup region, which holds the popup's window.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class RegionPopupBehaviour : MonoBehaviour
    {
    }

    /// <summary>
    /// A layout: a window (Content) or two layouts side by side, the first taking Ratio of the
    /// width.
    /// </summary>
    public class LayoutInfo
    {
        public bool IsHeaderVisible { get; set; } = true;

        public Transform Content { get; private set; }
        public LayoutInfo Child0 { get; private set; }
        public LayoutInfo Child1 { get; private set; }
        public float Ratio { get; private set; }

        internal LayoutInfo(Transform content)
        {
            Content = content;
        }

        private LayoutInfo(LayoutInfo child0, LayoutInfo child1, float ratio)
        {
            Child0 = child0;
            Child1 = child1;
            Ratio = ratio;
        }

        public static LayoutInfo Horizontal(LayoutInfo child0, LayoutInfo child1, float ratio)
        {
            return new LayoutInfo(child0, child1, ratio);
        }
    }
}
