// Stands in for the Battlehub runtime editor: the editor's selection (IRuntimeSelection).
using System.Collections.Generic;
using UnityEngine;

namespace Battlehub.RTCommon
{
    public interface IRuntimeSelection
    {
        Object[] objects { get; set; }
    }

    /// <summary>
    /// The selected objects. Setting them raises Unselected on the ExposeToEditor of each object
    /// that left the selection, then Selected on each one that joined, and lets the editor update
    /// its inspector.
    /// </summary>
    internal sealed class RuntimeSelection : IRuntimeSelection
    {
        private readonly RTEBase editor;
        private Object[] selected = new Object[0];

        public RuntimeSelection(RTEBase editor)
        {
            this.editor = editor;
        }

        public Object[] objects
        {
            get { return selected; }
            set
            {
                List<Object> next = new List<Object>();
                if (value != null)
                {
                    foreach (Object obj in value)
                    {
                        if (obj != null && !next.Contains(obj))
                        {
                            next.Add(obj);
                        }
                    }
                }
                Object[] previous = selected;
                selected = next.ToArray();

                foreach (Object obj in previous)
                {
                    if (!next.Contains(obj))
                    {
                        ExposeToEditor exposed = ExposedOf(obj);
                        if (exposed != null)
                        {
                            exposed.Unselected.Invoke(exposed);
                        }
                    }
                }
                foreach (Object obj in next)
                {
                    if (System.Array.IndexOf(previous, obj) < 0)
                    {
                        ExposeToEditor exposed = ExposedOf(obj);
                        if (exposed != null)
                        {
                            exposed.Selected.Invoke(exposed);
                        }
                    }
                }
                editor.OnSelectionChanged();
            }
        }

        /// <summary>
        /// Takes objects out of the selection; raising Unselected for them only when asked (not for
        /// an object being destroyed).
        /// </summary>
        public void Remove(Object[] removed, bool raise)
        {
            List<Object> rest = new List<Object>(selected);
            bool changed = false;
            foreach (Object obj in removed)
            {
                if (!ReferenceEquals(obj, null) && rest.Remove(obj))
                {
                    changed = true;
                }
            }
            if (!changed)
            {
                return;
            }
            if (raise)
            {
                objects = rest.ToArray();
            }
            else
            {
                selected = rest.ToArray();
                editor.OnSelectionChanged();
            }
        }

        private static ExposeToEditor ExposedOf(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go == null)
            {
                Component component = obj as Component;
                if (component != null)
                {
                    go = component.gameObject;
                }
            }
            return go != null ? go.GetComponent<ExposeToEditor>() : null;
        }
    }
}
