// Stands in for the Battlehub runtime editor: the editor with windows and inspector
// (IRuntimeEditor), its appearance and its settings.
using System.Collections.Generic;
using Battlehub.RTCommon;
using UnityEngine;

namespace Battlehub.RTEditor
{
    /// <summary>
    /// This stub's enum has only Scene, unlike the Battlehub runtime editor's, which also names
    /// other windows such as Game, Hierarchy, Project, Inspector and Console.
    /// </summary>
    public enum RuntimeWindowType
    {
        Scene
    }

    public interface IRuntimeEditor : IRTE
    {
        void ActivateWindow(RuntimeWindowType windowType);
    }

    public interface IRTEAppearance
    {
        bool IsMainMenuActive { get; set; }
        bool IsFooterActive { get; set; }
        bool IsUIBackgroundActive { get; set; }
    }

    public interface ISettingsComponent
    {
        float UIScale { get; set; }
    }

    internal sealed class RTEAppearance : IRTEAppearance
    {
        public bool IsMainMenuActive { get; set; } = true;
        public bool IsFooterActive { get; set; } = true;
        public bool IsUIBackgroundActive { get; set; } = true;
    }

    internal sealed class SettingsComponent : ISettingsComponent
    {
        public float UIScale { get; set; } = 1f;
    }

    /// <summary>
    /// The runtime editor: registers IRuntimeEditor, IWindowManager (windows are children of this
    /// object), IRTEAppearance and ISettingsComponent besides IRTE. Its inspector shows a
    /// component editor for each component of the selected game object that has a descriptor.
    /// </summary>
    public class RuntimeEditor : RTEBase, IRuntimeEditor
    {
        private WindowManager windowManager;
        private RTEAppearance appearance;
        private SettingsComponent settings;
        private readonly List<ComponentEditor> componentEditors = new List<ComponentEditor>();

        /// <summary>The inspector's component editors of the selected object.</summary>
        public IReadOnlyList<ComponentEditor> ComponentEditors
        {
            get { return componentEditors; }
        }

        /// <summary>The window manager of this editor.</summary>
        public WindowManager WindowManager
        {
            get { return windowManager; }
        }

        internal override void Register()
        {
            base.Register();
            if (windowManager == null)
            {
                windowManager = new WindowManager(transform);
                appearance = new RTEAppearance();
                settings = new SettingsComponent();
            }
            IOC.Register<IRuntimeEditor>(this, this);
            IOC.Register<IWindowManager>(windowManager, this);
            IOC.Register<IRTEAppearance>(appearance, this);
            IOC.Register<ISettingsComponent>(settings, this);
        }

        internal override void Unregister()
        {
            IOC.Unregister<ISettingsComponent>(settings);
            IOC.Unregister<IRTEAppearance>(appearance);
            IOC.Unregister<IWindowManager>(windowManager);
            IOC.Unregister<IRuntimeEditor>(this);
            base.Unregister();
        }

        public void ActivateWindow(RuntimeWindowType windowType)
        {
            if (windowType == RuntimeWindowType.Scene)
            {
                windowManager.ActivateWindow(BuiltInWindowNames.Scene);
            }
        }

        internal override void OnSelectionChanged()
        {
            componentEditors.Clear();
            Object[] selected = Selection.objects;
            GameObject go = selected.Length == 1 ? selected[0] as GameObject : null;
            if (go == null)
            {
                return;
            }
            foreach (Component component in go.GetComponents<Component>())
            {
                if (ComponentEditor.HasDescriptor(component))
                {
                    componentEditors.Add(new ComponentEditor(component));
                }
            }
        }

        internal override void ReloadComponentEditor(Component component, bool force)
        {
            for (int i = 0; i < componentEditors.Count; i++)
            {
                if (componentEditors[i].Components[0] == component)
                {
                    componentEditors[i] = new ComponentEditor(component);
                }
            }
        }
    }
}
