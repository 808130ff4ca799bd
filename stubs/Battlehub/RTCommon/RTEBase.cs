// Stands in for the Battlehub runtime editor: the editor core (IRTE, RTEBase) and its registry of
// exposed objects (IRuntimeObjects).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Battlehub.RTCommon
{
    public interface IRTE
    {
        IRuntimeSelection Selection { get; }
        IRuntimeObjects Object { get; }
        bool IsInputFieldFocused { get; }
        void RegisterCreatedObjects(GameObject[] createdObjects, bool select);
        void Delete(GameObject[] gameObjects);
    }

    public interface IRuntimeObjects
    {
        event Action<ExposeToEditor> TransformChanged;
        event Action<ExposeToEditor> MarkAsDestroyedChanged;
    }

    /// <summary>The objects registered with the editor, and their events.</summary>
    internal sealed class RuntimeObjects : IRuntimeObjects
    {
        public readonly List<ExposeToEditor> Registered = new List<ExposeToEditor>();

        public event Action<ExposeToEditor> TransformChanged;
        public event Action<ExposeToEditor> MarkAsDestroyedChanged;

        public void Register(ExposeToEditor obj)
        {
            if (obj != null && !Registered.Contains(obj))
            {
                Registered.Add(obj);
            }
        }

        public void Unregister(ExposeToEditor obj)
        {
            Registered.Remove(obj);
        }

        public void RaiseTransformChanged(ExposeToEditor obj)
        {
            if (TransformChanged != null)
            {
                TransformChanged(obj);
            }
        }

        public void RaiseMarkAsDestroyedChanged(ExposeToEditor obj)
        {
            if (MarkAsDestroyedChanged != null)
            {
                MarkAsDestroyedChanged(obj);
            }
        }
    }

    /// <summary>
    /// The runtime editor. On Awake it registers itself as IRTE (a RuntimeEditor also as
    /// IRuntimeEditor with its window manager and settings) and takes in the exposed objects that
    /// are awake; on OnDestroy it leaves the container. Its game object may be switched off while
    /// the editor stays registered, as the app does when leaving edit mode.
    /// </summary>
    public class RTEBase : MonoBehaviour, IRTE
    {
        /// <summary>Raised when an editor has registered its services.</summary>
        internal static event Action<RTEBase> Created;

        private readonly RuntimeObjects objects = new RuntimeObjects();
        private RuntimeSelection selection;

        public IRuntimeSelection Selection
        {
            get { return RuntimeSelection; }
        }

        public IRuntimeObjects Object
        {
            get { return objects; }
        }

        /// <summary>The engine stand-in has no keyboard focus on input fields, so this is false.</summary>
        public bool IsInputFieldFocused
        {
            get { return false; }
        }

        internal RuntimeObjects Objects
        {
            get { return objects; }
        }

        internal RuntimeSelection RuntimeSelection
        {
            get
            {
                if (selection == null)
                {
                    selection = new RuntimeSelection(this);
                }
                return selection;
            }
        }

        /// <summary>The registered editor, if it is an RTEBase.</summary>
        internal static RTEBase Current
        {
            get { return IOC.Resolve<IRTE>() as RTEBase; }
        }

        protected virtual void Awake()
        {
            Register();
            foreach (ExposeToEditor exposed in FindObjectsOfType<ExposeToEditor>())
            {
                objects.Register(exposed);
            }
            if (Created != null)
            {
                Created(this);
            }
        }

        protected virtual void OnDestroy()
        {
            Unregister();
        }

        internal virtual void Register()
        {
            IOC.Register<IRTE>(this, this);
        }

        internal virtual void Unregister()
        {
            IOC.Unregister<IRTE>(this);
        }

        /// <summary>
        /// Registers the objects (adding ExposeToEditor where missing) and selects them when asked.
        /// </summary>
        public void RegisterCreatedObjects(GameObject[] createdObjects, bool select)
        {
            if (createdObjects == null)
            {
                return;
            }
            foreach (GameObject go in createdObjects)
            {
                if (go == null)
                {
                    continue;
                }
                ExposeToEditor exposed = go.GetComponent<ExposeToEditor>();
                if (exposed == null)
                {
                    exposed = go.AddComponent<ExposeToEditor>();
                }
                objects.Register(exposed);
            }
            if (select)
            {
                RuntimeSelection.objects = createdObjects;
            }
        }

        /// <summary>
        /// Takes the objects out of the selection, marks their ExposeToEditor as destroyed (once),
        /// unregisters them and raises MarkAsDestroyedChanged. The objects themselves are left to
        /// the caller, as the editor's undoable delete does.
        /// </summary>
        public void Delete(GameObject[] gameObjects)
        {
            if (gameObjects == null)
            {
                return;
            }
            RuntimeSelection.Remove(gameObjects, true);
            foreach (GameObject go in gameObjects)
            {
                if (go == null)
                {
                    continue;
                }
                ExposeToEditor exposed = go.GetComponent<ExposeToEditor>();
                if (exposed == null || exposed.MarkAsDestroyed)
                {
                    continue;
                }
                exposed.MarkAsDestroyed = true;
                objects.Unregister(exposed);
                objects.RaiseMarkAsDestroyedChanged(exposed);
            }
        }

        /// <summary>Called after the selection has changed.</summary>
        internal virtual void OnSelectionChanged()
        {
        }

        /// <summary>Asks the inspector to rebuild the editor of this component.</summary>
        internal virtual void ReloadComponentEditor(Component component, bool force)
        {
        }
    }
}
