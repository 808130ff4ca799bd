// Stands in for the Battlehub runtime editor: the virtualizing tree view of its UI controls.
using UnityEngine;

namespace Battlehub.UIControls
{
    /// <summary>The hierarchy's tree view; holds whether its items may be dragged, reordered, reparented.</summary>
    public class VirtualizingTreeView : MonoBehaviour
    {
        public bool CanDrag { get; set; } = true;
        public bool CanReorder { get; set; } = true;
        public bool CanReparent { get; set; } = true;
    }

    /// <summary>A row of the tree view; Item is the object it shows (an ExposeToEditor in the hierarchy).</summary>
    public class VirtualizingTreeViewItem : MonoBehaviour
    {
        public object Item { get; set; }
    }
}
