// Stands in for the Battlehub runtime editor: editor extensions (EditorExtension,
// LayoutExtension), which run once the editor exists.
using Battlehub.RTCommon;
using Battlehub.UIControls.DockPanels;
using UnityEngine;

namespace Battlehub.RTEditor
{
    /// <summary>
    /// On Awake, or when an editor registers later, calls OnInit and then OnEditorExist once.
    /// </summary>
    public class EditorExtension : MonoBehaviour
    {
        private bool initialized;

        protected virtual void Awake()
        {
            if (IOC.Resolve<IRTE>() != null)
            {
                Initialize();
            }
            else
            {
                RTEBase.Created += OnEditorCreated;
            }
        }

        protected virtual void OnDestroy()
        {
            RTEBase.Created -= OnEditorCreated;
        }

        protected virtual void OnInit()
        {
        }

        protected virtual void OnEditorExist()
        {
        }

        private void OnEditorCreated(RTEBase editor)
        {
            RTEBase.Created -= OnEditorCreated;
            if (this != null)
            {
                Initialize();
            }
        }

        private void Initialize()
        {
            if (initialized)
            {
                return;
            }
            initialized = true;
            OnInit();
            OnEditorExist();
        }
    }

    /// <summary>
    /// Builds the editor layout when the editor exists: OnRegisterWindows, OnBeforeBuildLayout,
    /// GetLayoutInfo (the layout the window manager keeps), then OnAfterBuildLayout.
    /// </summary>
    public class LayoutExtension : EditorExtension
    {
        protected override void OnEditorExist()
        {
            base.OnEditorExist();
            IWindowManager wm = IOC.Resolve<IWindowManager>();
            if (wm == null)
            {
                return;
            }
            OnRegisterWindows(wm);
            OnBeforeBuildLayout(wm);
            LayoutInfo layout = GetLayoutInfo(wm);
            WindowManager manager = wm as WindowManager;
            if (manager != null)
            {
                manager.SetLayout(layout);
            }
            OnAfterBuildLayout(wm);
        }

        protected virtual void OnRegisterWindows(IWindowManager wm)
        {
        }

        protected virtual void OnBeforeBuildLayout(IWindowManager wm)
        {
        }

        protected virtual LayoutInfo GetLayoutInfo(IWindowManager wm)
        {
            return null;
        }

        protected virtual void OnAfterBuildLayout(IWindowManager wm)
        {
        }
    }
}
