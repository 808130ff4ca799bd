/*
 * Sets up the runtime editor for edit mode: on init it turns off the foreground UI layer and hides
 * the main menu, footer and UI background. It registers no windows and overrides tools with null
 * before the layout is built. It nests hierarchy, scene and inspector windows into two splits.
 * After the build it adds a "SceneView" window.
 */
using Battlehub.RTEditor;
using Battlehub.RTEditor.ViewModel;
using Battlehub.UIControls.DockPanels;
using Battlehub.UIControls.MenuControl;
using UnityEngine;

namespace Melritec.Spaces
{
    public class SpacesEditmodeLayout : Battlehub.RTEditor.LayoutExtension
    {
        [SerializeField] private GameObject m_sceneWindow;

        protected override void OnInit()
        {
            base.OnInit();

            //Prevents editor from creating Cam2DForeground which breaks unity's GUI overlay
            Battlehub.RTCommon.RenderPipelineInfo.UseForegroundLayerForUI = false;
            
            // The appearance service is resolved from the editor's IOC container, so these flags
            // apply to the shared editor UI, not to this object.
            var Appearance = Battlehub.RTCommon.IOC.Resolve<IRTEAppearance>();
            Appearance.IsMainMenuActive = false;
            Appearance.IsFooterActive = false;
            Appearance.IsUIBackgroundActive = false;
        }

        protected override void OnRegisterWindows(IWindowManager wm)
        {
        }

        protected override void OnBeforeBuildLayout(IWindowManager wm)
        {
            wm.OverrideTools(null);
        }

        /// <summary>
        /// The root split pairs the hierarchy (.125) with a second split of scene and inspector
        /// (.7692308); the scene window keeps its header.
        /// </summary>
        protected override LayoutInfo GetLayoutInfo(IWindowManager wm)
        {
            LayoutInfo sceneRoot = wm.CreateLayoutInfo(BuiltInWindowNames.Scene);
            sceneRoot.IsHeaderVisible = true;

            LayoutInfo inspectorRoot = wm.CreateLayoutInfo(BuiltInWindowNames.Inspector);
            LayoutInfo hierarchyRoot = wm.CreateLayoutInfo(BuiltInWindowNames.Hierarchy);
            
            LayoutInfo secondColumn = LayoutInfo.Horizontal(sceneRoot, inspectorRoot, .7692308f);
            LayoutInfo firstColumn = LayoutInfo.Horizontal(hierarchyRoot, secondColumn, .125f);

            return firstColumn;
        }

        protected override void OnAfterBuildLayout(IWindowManager wm)
        {
            // The base build runs first, so the extra window is created after the layout exists.
            base.OnAfterBuildLayout(wm);
            
            wm.CreateWindow("SceneView", true, RegionSplitType.None, 0.3f);
        }
    }
}
