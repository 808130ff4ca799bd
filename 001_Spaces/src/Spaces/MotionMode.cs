/*
 * Gives motion modes an active flag whose changes call OnActivate or OnDeactivate, which raise
 * isActiveChanged. The generic subclass adds a same-named event typed to the concrete mode, raised
 * right after the base one.
 */
using System;
using UnityEngine;

namespace Spaces
{
    public abstract class MotionMode : MonoBehaviour
    {
        public bool IsActive
        {
            get => _active;
            set
            {
                // Assigning the current value again triggers no callbacks.
                if (value == _active) return;
                // The flag is stored before the callbacks run, so handlers read the new state.
                _active = value;
                if (value)
                {
                    OnActivate();
                }
                else
                {
                    OnDeactivate();
                }
            }
        }

        private bool _active;
        public event Action<MotionMode> isActiveChanged;

        protected virtual void OnActivate()
        {
            isActiveChanged?.Invoke(this);
        }

        protected virtual void OnDeactivate()
        {
            isActiveChanged?.Invoke(this);
        }
    }

    public abstract class MotionMode<T> : MotionMode where T : MotionMode<T>
    {
        /// <summary>
        /// Hides the base event: subscribing through a T reference attaches here, and through a
        /// MotionMode reference attaches to the base event.
        /// </summary>
        public new event Action<T> isActiveChanged;
        
        protected override void OnActivate()
        {
            base.OnActivate();
            isActiveChanged?.Invoke(this as T);
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            isActiveChanged?.Invoke(this as T);
        }
    }
}
