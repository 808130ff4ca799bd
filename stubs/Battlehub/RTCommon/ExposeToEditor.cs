// Stands in for the Battlehub runtime editor: ExposeToEditor, which makes an object known to the
// editor.
using UnityEngine;
using UnityEngine.Events;

namespace Battlehub.RTCommon
{
    /// <summary>
    /// Registers its object with the editor on Awake and unregisters it on OnDestroy (dropping it
    /// from the selection without events). Each frame it compares its transform with the last one
    /// seen and raises the editor's TransformChanged when it moved, turned or was scaled.
    /// </summary>
    public class ExposeToEditor : MonoBehaviour
    {
        public UnityEvent<ExposeToEditor> Selected = new UnityEvent<ExposeToEditor>();
        public UnityEvent<ExposeToEditor> Unselected = new UnityEvent<ExposeToEditor>();

        internal bool MarkAsDestroyed;

        private Vector3 lastPosition;
        private Quaternion lastRotation;
        private Vector3 lastScale;

        private void Awake()
        {
            Remember();
            RTEBase editor = RTEBase.Current;
            if (editor != null)
            {
                editor.Objects.Register(this);
            }
        }

        private void Update()
        {
            Transform t = transform;
            if (t.localPosition != lastPosition || t.localRotation != lastRotation || t.localScale != lastScale)
            {
                Remember();
                RTEBase editor = RTEBase.Current;
                if (editor != null)
                {
                    editor.Objects.RaiseTransformChanged(this);
                }
            }
        }

        private void OnDestroy()
        {
            RTEBase editor = RTEBase.Current;
            if (editor != null)
            {
                editor.Objects.Unregister(this);
                editor.RuntimeSelection.Remove(new Object[] { gameObject }, false);
            }
        }

        /// <summary>Rebuilds the inspector's editor of this object's component.</summary>
        public void ReloadComponentEditor(Component component, bool force)
        {
            RTEBase editor = RTEBase.Current;
            if (editor != null)
            {
                editor.ReloadComponentEditor(component, force);
            }
        }

        private void Remember()
        {
            Transform t = transform;
            lastPosition = t.localPosition;
            lastRotation = t.localRotation;
            lastScale = t.localScale;
        }
    }
}
