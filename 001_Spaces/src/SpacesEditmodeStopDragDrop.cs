/*
 * Each time it is enabled, switches off dragging, reordering and reparenting in the assigned tree
 * view.
 */
using UnityEngine;
using Battlehub.UIControls;

public class SpacesEditmodeStopDragDrop : MonoBehaviour
{
    [SerializeField]
    private VirtualizingTreeView treeView;

    private void OnEnable()
    {
        treeView.CanDrag = false;
        treeView.CanReorder = false;
        treeView.CanReparent = false;
    }
}
