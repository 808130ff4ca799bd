// Stands in for the Battlehub runtime editor: the small RTCommon types the app names (the editor
// camera, render pipeline flags, drag and drop arguments).
using System;
using UnityEngine;

namespace Battlehub.RTCommon
{
    /// <summary>The editor's scene camera object.</summary>
    public class RTECamera : MonoBehaviour
    {
        public Camera Camera => GetComponent<Camera>();
    }

    public static class RenderPipelineInfo
    {
        public static bool UseForegroundLayerForUI = true;
    }

    public class DragEventArgs : EventArgs
    {
    }

    public class DropEventArgs : EventArgs
    {
    }
}
