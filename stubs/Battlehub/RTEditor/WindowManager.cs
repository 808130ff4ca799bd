// Stands in for the Battlehub runtime editor: the window manager (IWindowManager) and the names of
// the built-in windows.
using System.Collections.Generic;
using Battlehub.RTCommon;
using Battlehub.UIControls.DockPanels;
using UnityEngine;

namespace Battlehub.RTEditor
{
    public static class BuiltInWindowNames
    {
        public const string Scene = "scene";
        public const string Hierarchy = "hierarchy";
        public const string Inspector = "inspector";
    }

    public interface IWindowManager
    {
        void OverrideTools(Transform tools);
        LayoutInfo CreateLayoutInfo(string windowTypeName);
        Transform CreateWindow(string windowTypeName, bool isFree, RegionSplitType splitType, float flexibleSize);
        Transform CreatePopup(string windowTypeName, Vector2 position, bool canResize, float minWidth, float minHeight);
        void DestroyWindow(Transform content);
    }

    /// <summary>
    /// Windows are game objects under the editor, named after their window type. A window's
    /// content is a copy of the inactive scene object of that name when there is one (as a prefab
    /// is in the engine stand-in), else an empty object. A popup is an object "Popup" with a
    /// RegionPopupBehaviour that holds its window. The last created or activated window is the
    /// active one.
    /// </summary>
    public class WindowManager : IWindowManager
    {
        private readonly Transform root;
        private readonly List<Transform> windows = new List<Transform>();

        internal WindowManager(Transform root)
        {
            this.root = root;
        }

        /// <summary>The open windows, in the order they were created.</summary>
        public IReadOnlyList<Transform> Windows
        {
            get
            {
                windows.RemoveAll(w => w == null);
                return windows;
            }
        }

        /// <summary>The layout last built by a layout extension.</summary>
        public LayoutInfo Layout { get; private set; }

        /// <summary>The tools panel that replaces the default one; null for none.</summary>
        public Transform Tools { get; private set; }

        public void OverrideTools(Transform tools)
        {
            Tools = tools;
        }

        public LayoutInfo CreateLayoutInfo(string windowTypeName)
        {
            return new LayoutInfo(CreateContent(windowTypeName, root));
        }

        public Transform CreateWindow(string windowTypeName, bool isFree, RegionSplitType splitType, float flexibleSize)
        {
            return CreateContent(windowTypeName, root);
        }

        public Transform CreatePopup(string windowTypeName, Vector2 position, bool canResize, float minWidth, float minHeight)
        {
            GameObject popup = new GameObject("Popup", typeof(RegionPopupBehaviour));
            popup.transform.SetParent(root, false);
            popup.transform.localPosition = new Vector3(position.x, position.y, 0f);
            return CreateContent(windowTypeName, popup.transform);
        }

        /// <summary>Destroys the window, with its popup when it is in one.</summary>
        public void DestroyWindow(Transform content)
        {
            if (content == null)
            {
                return;
            }
            windows.Remove(content);
            Transform parent = content.parent;
            if (parent != null && parent.GetComponent<RegionPopupBehaviour>() != null)
            {
                Object.Destroy(parent.gameObject);
            }
            else
            {
                Object.Destroy(content.gameObject);
            }
        }

        /// <summary>Makes the last window of this type the active one; false when there is none.</summary>
        internal bool ActivateWindow(string windowTypeName)
        {
            for (int i = windows.Count - 1; i >= 0; i--)
            {
                if (windows[i] != null && windows[i].name == windowTypeName)
                {
                    return true;
                }
            }
            return false;
        }

        internal void SetLayout(LayoutInfo layout)
        {
            Layout = layout;
        }

        private Transform CreateContent(string windowTypeName, Transform parent)
        {
            GameObject template = FindTemplate(windowTypeName);
            GameObject window;
            if (template != null)
            {
                window = Object.Instantiate(template, parent);
                window.name = windowTypeName;
                window.SetActive(true);
            }
            else
            {
                window = new GameObject(windowTypeName, typeof(RectTransform));
                window.transform.SetParent(parent, false);
            }
            windows.Add(window.transform);
            return window.transform;
        }

        private GameObject FindTemplate(string windowTypeName)
        {
            foreach (Transform t in Object.FindObjectsOfType<Transform>(true))
            {
                if (t.name == windowTypeName && !t.gameObject.activeInHierarchy && !windows.Contains(t))
                {
                    return t.gameObject;
                }
            }
            return null;
        }
    }
}
